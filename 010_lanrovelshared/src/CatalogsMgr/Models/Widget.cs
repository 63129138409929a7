/*
 * A catalog entry that holds a widget's spec JSON, its project uid, an optional edit recipe and an
 * AI prompt, with a fluent builder. NewBuilder starts empty. NewUpdater keeps the existing Uid and
 * replays six fields through the setters. Name, ProjectUid and SpecJson must not be blank when
 * they are set. Build checks only Name and SpecJson, so ProjectUid is checked only when
 * WithProjectUid is called. Build returns the builder's own instance.
 */
using System;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// Catalog entry storing the Widget schema (spec_json)
    /// plus an optional edit recipe.
    /// </summary>
    public class Widget : CatalogEntry
    {
        /// <summary>
        /// The spec and recipe are stored as raw JSON strings; nothing here parses them.
        /// </summary>
        [JsonProperty("project_uid", Order = 14)]
        public string ProjectUid { get; set; } = "";
        [JsonProperty("spec_json", Order = 15)]
        public string SpecJson { get; set; } = "";
        [JsonProperty("edit_recipe_json", Order = 16)]
        public string? EditRecipeJson { get; set; }
        [JsonProperty("ai_prompt", Order = 17)]
        public string? AiPrompt { get; set; }

        public static WidgetBuilder NewBuilder() => new WidgetBuilder();

        /// <summary>
        /// The replay throws if the source widget has a blank Name, ProjectUid or SpecJson, so an
        /// updater can only be made from a widget that passes all three checks.
        /// </summary>
        public static WidgetBuilder NewUpdater(Widget widget)
        {
            var b = new WidgetBuilder(widget);
            b.WithName(widget.Name);
            b.WithDescription(widget.Description);
            b.WithProjectUid(widget.ProjectUid);
            b.WithSpecJson(widget.SpecJson);
            b.WithEditRecipeJson(widget.EditRecipeJson);
            b.WithAiPrompt(widget.AiPrompt);
            return b;
        }

        public class WidgetBuilder : ICatalogEntryBuilder<Widget>
        {
            private readonly Widget _widget;

            public WidgetBuilder() { _widget = new Widget(); }
            /// <summary>
            /// Only Uid is carried over from the existing widget; NewUpdater fills in the rest.
            /// </summary>
            public WidgetBuilder(Widget existing) { _widget = new Widget { Uid = existing.Uid }; }

            public WidgetBuilder WithUid(string uid)
            { _widget.Uid = uid ?? throw new ArgumentNullException(nameof(uid)); return this; }

            public WidgetBuilder WithProjectUid(string projectUid)
            {
                if (string.IsNullOrWhiteSpace(projectUid))
                    throw new ArgumentException("ProjectUid cannot be null or whitespace", nameof(projectUid));
                _widget.ProjectUid = projectUid;
                return this;
            }

            public WidgetBuilder WithSpecJson(string specJson)
            {
                if (string.IsNullOrWhiteSpace(specJson))
                    throw new ArgumentException("SpecJson cannot be null or whitespace", nameof(specJson));
                _widget.SpecJson = specJson;
                return this;
            }

            /// <summary>
            /// Null is allowed, and it clears any recipe already set.
            /// </summary>
            public WidgetBuilder WithEditRecipeJson(string? editRecipeJson)
            {
                _widget.EditRecipeJson = editRecipeJson;
                return this;
            }

            public WidgetBuilder WithAiPrompt(string? aiPrompt)
            {
                _widget.AiPrompt = aiPrompt;
                return this;
            }

            public WidgetBuilder WithName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Name cannot be null or whitespace", nameof(name));
                _widget.Name = name;
                return this;
            }

            public WidgetBuilder WithDescription(string description)
            { _widget.Description = description; return this; }

            /// <summary>
            /// A fresh builder holds an empty SpecJson, so Build fails until WithSpecJson has been
            /// called.
            /// </summary>
            public Widget Build()
            {
                if (string.IsNullOrWhiteSpace(_widget.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");
                if (string.IsNullOrWhiteSpace(_widget.SpecJson))
                    throw new InvalidOperationException("SpecJson is required. Use WithSpecJson() to set it.");
                return _widget;
            }
        }
    }
}
