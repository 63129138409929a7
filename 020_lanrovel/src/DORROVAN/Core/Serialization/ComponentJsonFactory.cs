/*
 * Turns a loosely typed parameter dictionary into the JSON text of one component description.
 * CreateComponent copies the pad, name, deck details and label straight from the dictionary by
 * cast. It fills the landing pad either from a ready-made "landingPad" object or, when
 * "groupIndex" is given instead, from separate keys with built-in defaults. The small classes
 * above only hold data, and Newtonsoft's default settings write any member left unset as null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DORROVAN.Core.Serialization
{
    // Pad container measurements
    internal class Pad
    {
        /// <summary>
        /// Property names here and in the classes below become the JSON keys exactly as declared,
        /// so renaming one changes the produced output.
        /// </summary>
        public float left { get; set; }
        public float right { get; set; }
        public float top { get; set; }
        public float bottom { get; set; }
    }

    // Label of the component
    internal class Label
    {
        public string? displayText { get; set; }
        public bool autoSize { get; set; }
        public string? alignment { get; set; }
        public string? image_URL { get; set; }
    }

    // Positions, rotations, scaling, etc
    internal class Vector3Json
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    // Landing pad layout for the cards of a component
    internal class LandingPadJson
    {
        public int groupIndex { get; set; }
        public int sequenceIndex { get; set; }
        public Vector3Json? cardsEulerRotation { get; set; }
        public Vector3Json? vectorBetweenCards { get; set; }
        public Vector3Json? firstCardPosition { get; set; }
        public Alignment horizontalAlignment { get; set; }
        public Alignment verticalAlignment { get; set; }
        public Vector3Json? defaultCardDimensions { get; set; }
    }

    // Deck details, suits, ranks, front images, etc
    internal class DeckDetailsJson
    {
        public string[]? CardFrontURLs { get; set; }
        public int frontNumOfColumns { get; set; }
        public int frontNumOfRows { get; set; }
        public List<int>? suits { get; set; }
        public List<int>? ranks { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    // Component description serialized to JSON
    internal class ComponentJson
    {
        public Pad? pad { get; set; }
        public LandingPadJson? landingPad { get; set; }
        public string? componentName { get; set; }
        public Label? label { get; set; }
        public DeckDetailsJson? deckDetails { get; set; }
    }

    // Builds the JSON description of a component from a parameter dictionary
    internal static class ComponentJsonFactory
    {
        /// <summary>
        /// Every value is cast directly, so a key holding a value of the wrong type throws
        /// InvalidCastException; keys not read here are ignored.
        /// </summary>
        public static string CreateComponent(Dictionary<string, object> parameters)
        {
            ComponentJson json = new ComponentJson()
            {
                pad = parameters.ContainsKey("pad") ? (Pad)parameters["pad"] : null,
                componentName = parameters.ContainsKey("name") ? (string)parameters["name"] : null
            };

            // A supplied "landingPad" object wins outright, and the individual keys such as
            // "groupIndex" and "rotation" are then not read at all.
            if (parameters.ContainsKey("landingPad"))
            {
                json.landingPad = (LandingPadJson)parameters["landingPad"];
            }
            else if (parameters.ContainsKey("groupIndex"))
            {
                // This fallback size is used only when the caller passes no
                // "defaultCardDimensions".
                Vector3Json defaultCardDimensions = new Vector3Json { x = 0.064f, y = 0.088f, z = 0.00034615383f };
                // Once "groupIndex" is present, "sequenceIndex" must be too, or the lookup throws
                // KeyNotFoundException. Every other key falls back to a default: rotation (0, 180,
                // 0), first card at the origin, cards spaced by (0, 0, -0.001), and Left and Top
                // alignment. Each alignment accepts either a boxed int, which is converted to the
                // enum, or an Alignment value.
                json.landingPad = new LandingPadJson
                {
                    groupIndex = (int)parameters["groupIndex"],
                    sequenceIndex = (int)parameters["sequenceIndex"],
                    cardsEulerRotation = parameters.ContainsKey("rotation") ? (Vector3Json)parameters["rotation"] : new Vector3Json { x = 0, y = 180, z = 0 },
                    firstCardPosition = parameters.ContainsKey("firstCardPosition") ? (Vector3Json)parameters["firstCardPosition"] : new Vector3Json { x = 0, y = 0, z = 0 },
                    vectorBetweenCards = parameters.ContainsKey("vector") ? (Vector3Json)parameters["vector"] : new Vector3Json { x = 0.0f, y = 0.0f, z = -0.001f },
                    horizontalAlignment = parameters.ContainsKey("horizontalAlignment") ? parameters["horizontalAlignment"] is int asInt ? (Alignment)asInt : (Alignment)parameters["horizontalAlignment"] : Alignment.Left,
                    verticalAlignment = parameters.ContainsKey("verticalAlignment") ? parameters["verticalAlignment"] is int verticalAsInt ? (Alignment)verticalAsInt : (Alignment)parameters["verticalAlignment"] : Alignment.Top,
                    defaultCardDimensions = parameters.ContainsKey("defaultCardDimensions") ? (Vector3Json)parameters["defaultCardDimensions"] : defaultCardDimensions
                };
            }

            // Deck details and label are attached only when their keys exist; otherwise they are
            // written as null.
            if (parameters.ContainsKey("deckDetails"))
            {
                json.deckDetails = (DeckDetailsJson)parameters["deckDetails"];
            }

            if (parameters.ContainsKey("label"))
            {
                json.label = (Label)parameters["label"];
            }

            return JsonConvert.SerializeObject(json);
        }
    }
}
