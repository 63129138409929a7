using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.SFX;
using DORROVAN.Shared.Geometry;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Scene;
using DORROVAN.Shared.Scene.Logic;
using DORROVAN.Shared.SFX;

namespace lanrovel.Tests;

public class SceneMathTests
{
    [Fact]
    public void RoundedCardOutlineJoinsItsCornerArcsWithStraightEdges()
    {
        var diamond = CardOutlineGeometry.CreatePolygon(CardShapeKind.Diamond, 60f, 80f, cornerRadius: 4f);

        // Each rounded corner becomes an arc entry and an arc exit; the edges between them stay straight.
        Assert.Equal(8, diamond.Vertices.Count);
        for (int corner = 0; corner < 4; corner++)
        {
            // Vertex 2k opens the arc of corner k and vertex 2k+1 closes it, so each straight edge
            // meets them on their zero-handle side.
            int entry = corner * 2, exit = entry + 1;
            Assert.Equal(DORROVANVector2.Zero, diamond.GetEffectiveIn(entry));
            Assert.NotEqual(DORROVANVector2.Zero, diamond.GetEffectiveOut(entry));
            Assert.NotEqual(DORROVANVector2.Zero, diamond.GetEffectiveIn(exit));
            Assert.Equal(DORROVANVector2.Zero, diamond.GetEffectiveOut(exit));
        }
        // The smoothed outline is written as SVG path data, which has to open with a move.
        Assert.StartsWith("M ", CutoutPathGeometry.SmoothClosedPathD(diamond));

        // The back face mirrors the corners left to right.
        var size = new CardSizeData { UseUniformCorners = false, TopLeftCornerRadius = 5f, TopRightCornerRadius = 0f,
            BottomRightCornerRadius = 0f, BottomLeftCornerRadius = 0f };
        // On side 1 the 5 mm arc sits top left: the path starts at x 5 and closes through the arc
        // from (0, 5).
        Assert.Equal("M 5 0 H 63 V 88 H 0 V 5 A 5 5 0 0 1 5 0 Z", CutoutPathGeometry.RoundedRectPathD(size, 1));
        // On side 2 the same radius sits top right: the top edge stops at 58 = 63 − 5 and the arc
        // ends at (63, 5).
        Assert.Equal("M 0 0 H 58 A 5 5 0 0 1 63 5 V 88 H 0 V 0 Z", CutoutPathGeometry.RoundedRectPathD(size, 2));
    }

    [Fact]
    public void CutoutMaskPunchesMillimetreHolesIntoTheCardOutline()
    {
        var card = new BlockDefinition();
        card.LayoutData.Elements.Add(new CutoutElementData("hole", 10f, 10f) { BlockShape = BlockShape.Circle, PositionX = 5f, PositionY = 7f });

        var mask = CardCutoutMaskBuilder.BuildObject(card, 1);

        // The cutout is the only element, so exactly one hole is expected, with its position and
        // width unchanged in millimetres.
        var hole = Assert.Single(mask!["elementHoles"]!);
        Assert.Equal(5f, (float)hole["xMm"]!);
        Assert.Equal(10f, (float)hole["wMm"]!);
        string uri = CardCutoutMaskBuilder.BuildMaskSvgDataUri(card, 1, 63f, 88f);
        // The data URI is percent-encoded, so it is unescaped before searching; the translate
        // carries PositionX and PositionY.
        Assert.Contains("translate(5 7) scale(0.1 0.1)", Uri.UnescapeDataString(uri));
    }

    [Fact]
    public void BlockTileDescriptorWritesExtraStrokesAtTheDefaultFontScale()
    {
        var image = new ImageElementData("img");
        image.ExtraStrokes.Add(new StrokeData { width = 1.5f, insetMm = 0.5f });

        // At font scale 10 the stroke width comes out unchanged: 1.5 in, 1.5 mm in the descriptor.
        var descriptor = BlockTileDescriptorBuilder.BuildObject(image, 10f);

        var extra = Assert.Single(descriptor["extraStrokes"]!);
        Assert.Equal(1.5f, (float)extra["widthMm"]!);
    }

    [Fact]
    public void EffectOverflowFollowsTheShadowAngleAndBlurInMillimetres()
    {
        // 10 px at 5 px/mm: the shadow moves 2 mm down and its blur tail reaches 6 mm around it.
        var shadow = new DropShadowData { distance = 10f, angle = 90f, size = 10f };
        // The disabled shadow is far larger, so the expected overflow only holds if disabled
        // effects are left out.
        var overflow = SFXOverflowCalculator.Compute(new List<LayerEffectData> { shadow, new DropShadowData { enabled = false, size = 100f } });

        // At 90° the offset is all downward: top is 6 − 2 = 4, bottom 6 + 2 = 8, and left and
        // right keep the full 6.
        Assert.Equal(4f, overflow.Top, 3);
        Assert.Equal(8f, overflow.Bottom, 3);
        Assert.Equal(6f, overflow.Left, 3);
        Assert.Equal(6f, overflow.Right, 3);
        Assert.Equal(19, SFXOverflowCalculator.TilePadPx(SFXOverflowMm.Uniform(2f), SFXOverflowMm.Uniform(1f), 1.5f, 5f));
    }

    [Fact]
    public void EffectListWithANullEntryReadsBackAsWritten()
    {
        // The null entry keeps its slot, so reading must neither drop it nor shift later entries.
        var json = EffectDataSerializer.Serialize(new List<LayerEffectData> { new DropShadowData { distance = 10f }, null! });

        var read = EffectDataSerializer.Deserialize(json);

        Assert.Equal(10f, Assert.IsType<DropShadowData>(read[0]).distance, 3);
        Assert.Null(read[1]);
    }

    [Fact]
    public void PipLayoutsPlaceOnePipPerValueAndWrapRows()
    {
        // Layout names match regardless of case: "poker" and "Poker" find the same table.
        Assert.True(NumberPipLayouts.TryGetPlacements("poker", "7", out var seven));
        Assert.Equal(7, seven.Count);
        // Pips below the middle are turned upside down, and those above stay upright.
        Assert.All(seven, p => Assert.Equal(p.YNormalized > 0.5f ? 180f : 0f, p.RotationDegrees));
        Assert.True(NumberPipLayouts.TryGetPlacements("Poker", "Q", out var queen));
        // A face card gets one pip, drawn at 0.6 scale.
        Assert.Equal(0.6f, Assert.Single(queen).Scale);
        // A value the layout does not list returns false.
        Assert.False(NumberPipLayouts.TryGetPlacements("Poker", "x", out _));

        // 60 mm wide, 10 mm pips, 2 mm apart: five fit a row, so 7 pips take a row of 5 and a centred row of 2.
        Assert.True(NumberPipLayouts.TryGetPlacements("Row", "7", 0, 2f, 10f, 60f, 60f,
            PipHorizontalAlignment.Center, PipVerticalAlignment.Middle, out var row));
        Assert.Equal(5, row.Count(p => p.YNormalized < 0.5f));
        var second = row.Where(p => p.YNormalized > 0.5f).Select(p => p.XNormalized).ToList();
        Assert.Equal(2, second.Count);
        // The short row is centred, so its two pips average to the card's middle.
        Assert.Equal(0.5f, (second[0] + second[1]) / 2f, 4);
    }

    [Fact]
    public void CardReceiverStacksCardsAndFansAHand()
    {
        // RandomRange returning 0 removes the jitter so positions can be compared exactly.
        var pile = new CardReceiverLogic { RandomRange = (min, max) => 0f, VectorBetweenCards = new Vec3(0f, -0.01f, 0f) };
        pile.AddCard("a", true, true, out _, out _);
        pile.AddCard("b", false, true, out var bPosition, out _);
        // Adding a guid already in the pile is ignored, so the count stays at 2.
        pile.AddCard("a", true, true, out _, out _);

        Assert.Equal(2, pile.CardCount);
        Assert.Equal(-0.01f, bPosition.y, 5);
        // With nothing selected, dragging from index 0 takes that card and every card above it.
        Assert.Equal(new List<int> { 0, 1 }, pile.SelectCardsForDrag(0));
        Assert.True(pile.RemoveCard("a"));
        // Once "a" leaves, "b" drops to index 0 and to the base position at y 0.
        Assert.Equal(0f, pile.LocalPositions[0].y, 5);

        var hand = new CardReceiverLogic { RandomRange = (min, max) => 0f };
        hand.ConfigureFromAttributes(Vec3.Zero, new Vec3(0f, 180f, 0f), new Vec3(0.02f, 0f, 0f), new Vec3(0.064f, 0.088f, 0f),
            (int)SceneTableauLayout.FanSpread, fanCards: true, Vec2.Zero, fanAnglePerCard: 10f, fanCenterAngle: 0f, singleCardMoves: true);
        foreach (var guid in new[] { "1", "2", "3" }) hand.AddCard(guid, true, true, out _, out _);
        hand.RecalculateAllPositions();

        // The outer cards turn 10° each way about the pivot (the bottom-left corner), so the upright
        // middle card sits with that corner on its resting point.
        Assert.NotEqual(hand.LocalRotations[1], hand.LocalRotations[0]);
        // Middle card: 1 × 0.02 spacing + 0.064 / 2 = 0.052 across, and 0.088 / 2 = 0.044 up.
        Assert.Equal(0.052f, hand.LocalPositions[1].x, 5);
        Assert.Equal(0.044f, hand.LocalPositions[1].y, 5);
        // Recalculating marks every card for update.
        Assert.True(hand.AllDirty);
    }

    [Fact]
    public void CardReceiverSelectionFollowsItsCardsWhenALowerCardLeaves()
    {
        var pile = new CardReceiverLogic { RandomRange = (min, max) => 0f };
        foreach (var guid in new[] { "a", "b", "c", "d" }) pile.AddCard(guid, true, true, out _, out _);
        // Index 2 is "c".
        pile.ToggleCardSelection(2);

        Assert.True(pile.RemoveCard("a"));

        // "c" now sits at index 1 and stays the one selected card.
        Assert.Equal(new List<int> { 1 }, pile.SelectCardsForDrag(1));
    }

    [Fact]
    public void GrowOnlyLabelWithPaddingKeepsItsSizeWhenResizedAgain()
    {
        var text = new TextMetricsMm(50f, 10f);
        var first = LabelAutoSizeLogic.ComputeBox(text, AxisAutoSize.Grow, AxisAutoSize.Off, 0.25f, CardAnchorPoint.TopLeft, 30f, 30f);
        // Feeding the grown width back in must not add the padding again: 50 × 1.25 = 62.5 both
        // times.
        var second = LabelAutoSizeLogic.ComputeBox(text, AxisAutoSize.Grow, AxisAutoSize.Off, 0.25f, CardAnchorPoint.TopLeft, first.WidthMm, 30f);

        Assert.Equal(62.5f, first.WidthMm);
        Assert.Equal(62.5f, second.WidthMm);
    }

    [Fact]
    public void FlexAndLabelSizingPlaceBoxesInMillimetres()
    {
        var children = new[] { new SizeMm(10f, 5f), new SizeMm(20f, 8f), new SizeMm(40f, 2f) };
        var measured = FlexLayoutLogic.MeasureContent(children, FlexDirection.Row, 2f, 1f);
        // Width is 10 + 20 + 40, plus two 2 mm gaps and 1 mm padding on each side, giving 76.
        // Height is the tallest 8 + 2 = 10.
        Assert.Equal((76f, 10f), (measured.W, measured.H));

        var rects = FlexLayoutLogic.Arrange(0f, 0f, 102f, 20f, children, FlexDirection.Row, 2f, FlexJustify.SpaceBetween, FlexAlign.Stretch, 1f);
        // The inner width is 100 and the children take 70, so SpaceBetween leaves 15 between
        // neighbours: 1, 1 + 10 + 15, 26 + 20 + 15.
        Assert.Equal(new[] { 1f, 26f, 61f }, rects.Select(r => r.X));
        // Stretch fills the inner height: 20 − 2 × 1 = 18.
        Assert.All(rects, r => Assert.Equal(18f, r.H));

        // A 50 mm text line in a 30 mm box: Grow widens it, Shrink keeps it, Fit takes the text's width.
        var text = new TextMetricsMm(50f, 10f);
        Assert.Equal(50f, LabelAutoSizeLogic.ComputeBox(text, AxisAutoSize.Grow, AxisAutoSize.Off, 0f, CardAnchorPoint.TopLeft, 30f, 30f).WidthMm);
        Assert.Equal(30f, LabelAutoSizeLogic.ComputeBox(text, AxisAutoSize.Shrink, AxisAutoSize.Off, 0f, CardAnchorPoint.TopLeft, 30f, 30f).WidthMm);
        var fit = LabelAutoSizeLogic.ComputeBox(new TextMetricsMm(25f, 10f), AxisAutoSize.Fit, AxisAutoSize.Fit, 0f, CardAnchorPoint.BottomRight, 30f, 30f);
        Assert.Equal((25f, 20f), (fit.WidthMm, fit.HeightMm));
        // The BottomRight anchor keeps that corner fixed, so the box moves by 30 − 25 = 5 and 30 −
        // 20 = 10.
        Assert.Equal((5f, 10f), (fit.OffsetXMm, fit.OffsetYMm));
    }

    [Fact]
    public void FlexCenterAndEndCountTheGapsOutOfTheFreeSpace()
    {
        // Inner box 22…58 tall, content 4 + 3 + 6 = 13: centred it starts at 33.5, at the end at 45.
        var children = new[] { new SizeMm(12f, 4f), new SizeMm(8f, 6f) };
        var centred = FlexLayoutLogic.Arrange(10f, 20f, 30f, 40f, children, FlexDirection.Column, 3f, FlexJustify.Center, FlexAlign.Center, 2f);
        // Across, the inner box runs 12…38, so the 12 mm child starts at 12 + 7 = 19 and the 8 mm
        // child at 12 + 9 = 21. Down, the second child sits at 33.5 + 4 + 3.
        Assert.Equal(new[] { (19f, 33.5f), (21f, 40.5f) }, centred.Select(r => (r.X, r.Y)));
        var ended = FlexLayoutLogic.Arrange(10f, 20f, 30f, 40f, children, FlexDirection.Column, 3f, FlexJustify.End, FlexAlign.Center, 2f);
        // At the end the first child starts at 58 − 13 = 45 and the second at 45 + 4 + 3 = 52.
        Assert.Equal(new[] { 45f, 52f }, ended.Select(r => r.Y));
        Assert.Equal(58f, ended[1].Y + ended[1].H);
    }

    [Fact]
    public void DeckSettingsSizeARoundCardByRadiusAndKeepEachCorner()
    {
        var deck = new DeckSettingsModel();
        // A new deck offers no dimension modes to choose from.
        Assert.Empty(deck.DimensionModes);
        deck.SetCornerRadius(CornerPosition.TopRight, 5f);
        // Setting one corner ends uniform corners, and top left keeps its 3 mm.
        var size = deck.CreateCardSizeData();
        Assert.False(size.UseUniformCorners);
        Assert.Equal((3f, 5f), (size.TopLeftCornerRadius, size.TopRightCornerRadius));

        deck.SelectShape(CardShapeKind.Circle);
        Assert.Equal(new[] { DeckDimensionMode.Radius, DeckDimensionMode.Diameter }, deck.DimensionModes);
        Assert.Equal(DeckDimensionMode.Radius, deck.DimensionMode);
        deck.SetDimensionValue(30f);
        // A radius of 30 gives a 60 × 60 card.
        Assert.Equal((60f, 60f), (deck.Width, deck.Height));
        deck.SetDimensionMode(DeckDimensionMode.Diameter);
        // Switching mode converts the value and leaves the card size as it was.
        Assert.Equal(60f, deck.DimensionValueMm);
        var circle = Assert.IsType<CircleData>(deck.CreateCardSizeData().OutlineShape);
        Assert.Equal(30f, circle.Radius);
    }

    [Fact]
    public void SfxProjectDefaultsKeepOneEnabledTemplatePerEffectAndUnknownEntries()
    {
        var defaults = new SfxProjectDefaults();
        defaults.SetDefaultFor(new DropShadowData { distance = 4f, enabled = false });
        // A second template for the same effect replaces the first.
        defaults.SetDefaultFor(new DropShadowData { distance = 7f });
        var json = Newtonsoft.Json.Linq.JObject.Parse(defaults.ToJson());
        ((Newtonsoft.Json.Linq.JArray)json["effects"]!).Add(new Newtonsoft.Json.Linq.JObject { ["$type"] = "Future.Effect, WelroTo", ["x"] = 1 });

        var read = SfxProjectDefaults.FromJson(json.ToString());

        // The unknown entry is kept for output but does not appear among Effects.
        var shadow = Assert.IsType<DropShadowData>(Assert.Single(read.Effects));
        Assert.True(shadow.enabled);
        Assert.Equal(7f, shadow.distance, 3);
        Assert.Contains("Future.Effect", read.ToJson());
    }

    [Fact]
    public void DeckFanFingerprintFollowsTheAtlasBytesUntilTheAtlasIsOutdated()
    {
        var atlas = new AtlasInfo { AssetPath = "cards/a.png", ContentHash = "bytes-1" };
        var group = new DeckGenerationGroup { Id = "g1", CardInstances = { new CardInstanceData(), new CardInstanceData() }, ThumbnailAtlas = atlas };
        var deck = new DeckDefinition { GenerationGroups = { group } };
        // Only the group atlas path built from the group id "g1" has a version, and any other path
        // reports -1.
        int Version(string path) => path == "cards/group_g1.atlas.png" ? 4 : -1;

        string first = DeckThumbnailFreshness.ComputeContentFingerprint(deck, Version)!;
        atlas.ContentHash = "bytes-2";
        string second = DeckThumbnailFreshness.ComputeContentFingerprint(deck, Version)!;
        Assert.False(DeckThumbnailFreshness.IsFresh(first, second));
        // The row count is the number of card instances in the group.
        Assert.EndsWith("|rows:2", second);

        atlas.IsOutdated = true;
        // Once outdated, the fingerprint names the group atlas and its version instead of the
        // atlas bytes.
        Assert.EndsWith("atlas:cards/group_g1.atlas.png:4|rows:2", DeckThumbnailFreshness.ComputeContentFingerprint(deck, Version));
    }
}
