/*
 * Exercises the formula language and keyword tools against one keyword manifest and one deck
 * template held in fields. xUnit builds a new instance for each test, so the constructor's
 * keywords and the template start empty every time. Only Cost gets values (3 and 5); Total and
 * Bonus are filled by formulas. Bind adds columns to the template, some with formulas, and each
 * test then runs one tool over that state and checks its output.
 */
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.Expressions;
using DORROVAN.Shared.Models;

namespace lanrovel.Tests;

/// <summary>
/// The designer's formula language and keyword tools (DORROVAN.Shared): computed columns,
/// the formula validator, keyword rename, range expansion and the keyword usage scan.
/// </summary>
public class FormulaTests
{
    /// <summary>
    /// Shared by the constructor, Bind and every test; formulas refer to its keywords by name, for
    /// example "Cost".
    /// </summary>
    private readonly KeywordManifest _manifest = new();
    private readonly KeywordEntry _cost;
    private readonly KeywordEntry _total;
    private readonly KeywordEntry _bonus;
    /// <summary>
    /// All bindings go into this one template; its TemplateId "tpl" comes back in the rename
    /// result, and its SpreadsheetConfig is what the evaluator, validator and row generator read.
    /// </summary>
    private readonly DeckTemplateEntry _template = new() { TemplateId = "tpl", TemplateName = "Creature" };

    public FormulaTests()
    {
        // Two values give two rows in the evaluation tests, and the assertions rely on rows[0]
        // holding 3 and rows[1] holding 5.
        _cost = _manifest.GetOrCreateKeyword("Cost", ValueKind.Number);
        _cost.AddValue("3");
        _cost.AddValue("5");
        // Total and Bonus get no values of their own; their cells come only from formulas.
        _total = _manifest.GetOrCreateKeyword("Total", ValueKind.Number);
        _bonus = _manifest.GetOrCreateKeyword("Bonus", ValueKind.Number);
    }

    /// <summary>
    /// Adds the binding to the template in call order. The validator test relies on that order to
    /// decide what counts as a forward reference. A null formula leaves a plain keyword column.
    /// </summary>
    private KeywordBinding Bind(string bindingId, KeywordEntry keyword, string formula = null)
    {
        var binding = new KeywordBinding(bindingId, keyword.Id) { Formula = formula };
        _template.SpreadsheetConfig.KeywordBindings.Add(binding);
        return binding;
    }

    [Fact]
    public void ComputedColumnEvaluatesOperatorsFunctionAndColumnPerRow()
    {
        Bind("b_cost", _cost);
        // The test expects a leading "=" to be accepted and "- -1" to parse as subtracting a
        // negated literal.
        Bind("b_total", _total, "=MAX(Cost, 4) * 2 + 1 - -1");
        // Divides by Cost - 3, which is 0 on the first row.
        Bind("b_bonus", _bonus, "Total / (Cost - 3)");
        // One row per Cost value, each holding only the b_cost cell; the evaluator adds the
        // computed cells.
        var rows = _cost.Values.Select(v => new GeneratedRow
        {
            Cells = { ["b_cost"] = new CellValue { BindingId = "b_cost", KeywordValueId = v.Id } },
        }).ToList();

        // b_bonus reads Total, so it must run after b_total whatever the list order.
        ComputedColumnEvaluator.EvaluateComputedColumns(rows, ["b_bonus", "b_total"], _template.SpreadsheetConfig, _manifest);

        Assert.Equal("10", rows[0].Cells["b_total"].ComputedRaw);   // MAX(3, 4) * 2 + 1 + 1
        Assert.Equal("12", rows[1].Cells["b_total"].ComputedRaw);   // MAX(5, 4) * 2 + 1 + 1
        // Row 0 has Cost 3, so the cell carries an error code instead of a value.
        Assert.Equal(ExpressionError.ERR_DIV_ZERO, rows[0].Cells["b_bonus"].ErrorCode);
        Assert.Equal("6", rows[1].Cells["b_bonus"].ComputedRaw);    // 12 / (5 - 3)
    }

    [Fact]
    public void FormulaReadingAColumnThatFailedPassesTheErrorOn()
    {
        Bind("b_cost", _cost);
        // Fails on row 0 (divisor 3 - 3) and gives 2.5 on row 1.
        Bind("b_total", _total, "Cost / (Cost - 3)");
        Bind("b_bonus", _bonus, "Total + 1");
        var rows = _cost.Values.Select(v => new GeneratedRow
        {
            Cells = { ["b_cost"] = new CellValue { BindingId = "b_cost", KeywordValueId = v.Id } },
        }).ToList();

        ComputedColumnEvaluator.EvaluateComputedColumns(rows, ["b_total", "b_bonus"], _template.SpreadsheetConfig, _manifest);

        // The error from b_total reaches b_bonus with its code kept, and ComputedRaw holds the
        // display text "Div/0".
        Assert.Equal(ExpressionError.ERR_DIV_ZERO, rows[0].Cells["b_bonus"].ErrorCode);
        Assert.Equal("Div/0", rows[0].Cells["b_bonus"].ComputedRaw);
        Assert.Equal("3.5", rows[1].Cells["b_bonus"].ComputedRaw);  // 5 / (5 - 3) + 1

        // The same holds for a failed result kept in ComputedValues.
        var ctx = new ExpressionContext { Row = new GeneratedRow(), Config = _template.SpreadsheetConfig, Manifest = _manifest };
        ctx.ComputedValues["b_total"] = ExpressionValue.Error(ExpressionError.DivisionByZero());
        // Resolving by the keyword name "Total" reaches binding b_total, and the stored error's
        // code comes back.
        Assert.Equal(ExpressionError.ERR_DIV_ZERO, ctx.ResolveKeywordRef("Total", null).ErrorInfo?.Code);
    }

    [Fact]
    public void ValidatorReportsMalformedUnknownAndForwardReferences()
    {
        Bind("b_cost", _cost);
        // Unclosed call, expected to give a parse error.
        Bind("b_total", _total, "MAX(Cost, ");
        // "Cots" matches no keyword but is close to "Cost"; "Later" is bound after b_bonus, so it
        // is a forward reference.
        Bind("b_bonus", _bonus, "Cots + Later");
        var later = _manifest.GetOrCreateKeyword("Later", ValueKind.Number);
        Bind("b_later", later, "Cost * 2");

        var errors = ExpressionValidator.ValidateFormulas(_template, _manifest);

        // Sorting by code fixes the order. Assert.Collection also requires exactly three errors,
        // so b_cost and b_later must produce none. The third error's binding is not checked, only
        // its code and suggestion.
        Assert.Collection(errors.OrderBy(e => e.Error.Code),
            e => { Assert.Equal("b_bonus", e.BindingId); Assert.Equal(ExpressionError.ERR_FORWARD_REF, e.Error.Code); },
            e => { Assert.Equal("b_total", e.BindingId); Assert.Equal(ExpressionError.ERR_PARSE, e.Error.Code); },
            e =>
            {
                Assert.Equal(ExpressionError.ERR_UNKNOWN_REF, e.Error.Code);
                // The `?? []` lets Contains fail as an assertion instead of throwing when there
                // are no suggestions.
                Assert.Contains("Cost", e.Error.SuggestedFixes ?? []);
            });
    }

    [Fact]
    public void KeywordRenameRewritesTheFormulasThatUseIt()
    {
        Bind("b_cost", _cost);
        var total = Bind("b_total", _total, "IF(Cost > 3, `Cost` * 2, Bonus)");
        var bonus = Bind("b_bonus", _bonus, "LEN(\"Cost\") + 1");

        // The manifest is renamed first; propagation is then given both the old and the new name.
        _cost.Name = "Mana Cost";
        var result = ExpressionRenamer.PropagateKeywordRename(_cost.Id, "Cost", "Mana Cost", [_template], _manifest);

        // The new name contains a space, so both references, bare and backticked, come back in
        // backticks.
        Assert.Equal("IF(`Mana Cost` > 3, `Mana Cost` * 2, Bonus)", total.Formula);
        // "Cost" inside a string literal is text, not a reference, so this formula is unchanged.
        Assert.Equal("LEN(\"Cost\") + 1", bonus.Formula);
        // Only b_total is reported, as (template id, binding id) pairs.
        Assert.Equal([("tpl", "b_total")], result.AffectedFormulas);
    }

    /// <summary>
    /// From the expected lists: a-b and a...b give inclusive runs, counting down when the start is
    /// larger. B(...) and R(...) reformat the values of their range (1 and 2 become 01 and 10; 3
    /// and 4 become III and IV). 2*7 repeats 7 twice, and letters form ranges too.
    /// </summary>
    [Theory]
    [InlineData("1-3,5", "1,2,3,5")]
    [InlineData("9...7", "9,8,7")]
    [InlineData("B(1...2), 2*7", "01,10,7,7")]
    [InlineData("R(3-4), C-A", "III,IV,C,B,A")]
    public void RangeSyntaxExpands(string input, string expected)
    {
        var result = RangeSyntaxParser.Parse(input);

        Assert.False(result.HasErrors, result.ToString());
        // Compared as a sequence, so order matters.
        Assert.Equal(expected.Split(','), result.Values);
    }

    [Fact]
    public void RangeSyntaxReportsAnUnclosedGroup()
    {
        var result = RangeSyntaxParser.Parse("1, R(2...3");

        Assert.True(result.HasErrors);
        // The unclosed group is reported, yet the value parsed before it is kept.
        Assert.Equal(["1"], result.Values);
    }

    [Fact]
    public void CartesianProductPastTheRowCapStillCrossesTheLaterGroups()
    {
        // Three bindings with 20, 20 and 2 made-up value ids give 800 combinations when fully
        // crossed.
        var children = new List<FormulaNode>();
        foreach (var (id, count) in new[] { ("a", 20), ("b", 20), ("c", 2) })
        {
            _template.SpreadsheetConfig.KeywordBindings.Add(new KeywordBinding(id, _cost.Id)
                { SelectedValueIds = Enumerable.Range(0, count).Select(i => $"{id}{i}").ToList() });
            children.Add(new FormulaNode { Type = FormulaNodeType.Attribute, BindingId = id });
        }
        // An Outer group crosses its children's values.
        var formula = new FormulaNode { Type = FormulaNodeType.Group, Operator = FormulaOperator.Outer, Children = children };

        var rows = KeywordRowGenerator.GenerateAllRows(formula, _template.SpreadsheetConfig);

        Assert.Equal(KeywordRowGenerator.MaxRows, rows.Count);
        // Rows stop at MaxRows, yet every row still has a cell for c, so stopping early does not
        // drop the last group.
        Assert.All(rows, row => Assert.Equal(["a", "b", "c"], row.Cells.Keys.Order()));
    }

    [Fact]
    public void FillSeriesFallsBackToCyclingWhenAGeometricSeriesOverflows()
    {
        // The seed grows by ×10, so 30 terms would run to 10^29; the expected output cycles the
        // seed instead.
        var values = FillSeriesGenerator.GenerateColumnValues(["1", "10", "100"], 30, ValueKind.Number, shiftHeld: false);

        Assert.Equal(30, values.Count);
        Assert.Equal(["1", "10", "100", "1"], values.Take(4));
    }

    [Fact]
    public void KeywordScanFindsBindingsFormulasAndColumnsByIdAndName()
    {
        Bind("b_cost", _cost);
        Bind("b_total", _total, "Cost * 2");
        // The "Cost" literal must not count, so the formula count is 1 (b_total only).
        Bind("b_bonus", _bonus, "LEN(\"Cost\")");
        // Differs in case and surrounding spaces from "Cost", yet the test expects it to count as
        // a column usage.
        _template.SpreadsheetConfig.GetOrCreateColumn(" cost ");
        var deck = new DeckDefinition { Templates = [_template] };
        var ctx = new AssetUsageScanContext
        {
            Keywords = _manifest,
            Decks = [new ScannedDeck { EnvelopePath = "decks/creatures", Name = "Creatures", Deck = deck }],
        };

        var usages = KeywordUsageScanner.FindUsages(ctx, _manifest, _cost.Id, "Cost");

        // Exact list in this order: the b_cost binding, the b_total formula and the column.
        Assert.Equal(
            [(KeywordUsageKind.DeckBinding, 1), (KeywordUsageKind.Formula, 1), (KeywordUsageKind.SpreadsheetColumn, 1)],
            usages.Select(u => (u.Kind, u.Count)));
        // Each usage is attributed to the scanned deck's EnvelopePath.
        Assert.All(usages, u => Assert.Equal("decks/creatures", u.ContainerPath));
    }
}
