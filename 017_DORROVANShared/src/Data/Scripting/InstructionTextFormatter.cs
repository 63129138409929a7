/*
 * Produces a display line for a scripted instruction: its stored text when there is some, and
 * otherwise a localized sentence built from its verb and arguments. FormatFromMachineForm picks a
 * path by verb. Annotation verbs return their first argument as is. callTool and @macro look up a
 * template key built from their first argument and pass on the remaining arguments, while every
 * other verb looks up "verb:" plus the verb and passes all its arguments. Keys missing from the
 * Templates table fall back to a generic localized template, filled with the name and a condensed
 * argument list. SafeFormat fills the placeholders, and Truncate and Condense keep each inserted
 * argument short and on a single line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DORROVAN.Shared.Localization;

namespace DORROVAN.Shared.Data.Scripting
{
    /// <summary>
    /// Renders an instruction's text from its machine form (verb + args). The display <see cref="Instruction.Text"/>
    /// is optional — synthesized regenerations (the agent building its own program, repair, normalization) carry no
    /// text, but that is not a reason for the step log to be blank. Localized templates cover the common verbs and
    /// the agreed tools/macros; anything novel falls back to a schema-derived, clearly-labelled description built
    /// from the verb plus a condensed arg list — never silence.
    /// </summary>
    public static class InstructionTextFormatter
    {
        /// <summary>The display form for an instruction: its recorded text, or a rendering of its machine form.</summary>
        public static string Format(Instruction instruction)
        {
            // An empty string is treated like null and falls through to the rendering.
            if (!string.IsNullOrEmpty(instruction.Text)) return instruction.Text;
            return FormatFromMachineForm(instruction.Verb, instruction.Args);
        }

        /// <summary>Renders verb/args into localized prose, falling back to a schema-derived description.</summary>
        public static string FormatFromMachineForm(string verb, IReadOnlyList<string> args)
        {
            // Annotations are themselves the message — no command to describe.
            if (verb == "log" || verb == "section" || verb == "message")
                return args.Count > 0 ? args[0] : "";

            // A callTool with no arguments skips this block and reaches the verb lookup;
            // "verb:callTool" is not in the table, so it gets the generic verb line, and a bare
            // @macro behaves the same way.
            if (verb == "callTool" && args.Count > 0)
            {
                // For callTool("OpenDeck", "Main") the key is "tool:OpenDeck" and rest is
                // ["Main"], so {0} in that template receives "Main".
                string key = "tool:" + args[0];
                IReadOnlyList<string> rest = Slice(args, 1);
                if (!Templates.TryGetValue(key, out string template))
                    return SafeFormat(Localizer.Get("instr_generic_tool"), new[] { args[0] + Condense(rest) });
                return SafeFormat(Localizer.Get(template), rest);
            }

            if (verb == "@macro" && args.Count > 0)
            {
                string key = "macro:" + args[0];
                if (!Templates.TryGetValue(key, out string template))
                    return SafeFormat(Localizer.Get("instr_generic_macro"), new[] { args[0] });
                return SafeFormat(Localizer.Get(template), Slice(args, 1));
            }

            string verbKey = "verb:" + verb;
            if (!Templates.TryGetValue(verbKey, out string verbTemplate))
                return SafeFormat(Localizer.Get("instr_generic_verb"), new[] { verb, Condense(args) });
            // A known verb passes all of its arguments positionally, with {0} as the first.
            return SafeFormat(Localizer.Get(verbTemplate), args);
        }

        private static IReadOnlyList<string> Slice(IReadOnlyList<string> args, int from)
        {
            // Returns a new list from the given index onward, or an empty array when nothing is
            // left.
            if (args.Count <= from) return Array.Empty<string>();
            var list = new List<string>(args.Count - from);
            for (int i = from; i < args.Count; i++) list.Add(args[i]);
            return list;
        }

        /// <summary>
        /// Substitutes <c>{n}</c> placeholders with truncated args. Unlike String.Format this is safe against a
        /// template that carries more holes than args (a mismatched schema produces a shortened line, not a crash —
        /// formatting must never take the turn down), and it leaves stray braces untouched.
        /// </summary>
        private static string SafeFormat(string template, IReadOnlyList<string> args)
        {
            var sb = new StringBuilder(template.Length + 32);
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                // A placeholder needs at least two characters after the brace, a digit and a
                // closing brace, so a brace near the end of the template is copied as is.
                if (c == '{' && i + 2 < template.Length && char.IsDigit(template[i + 1]))
                {
                    int j = i + 1, n = 0;
                    // Multi-digit indices are read whole, so "{12}" refers to the thirteenth
                    // argument.
                    while (j < template.Length && char.IsDigit(template[j])) { n = n * 10 + (template[j] - '0'); j++; }
                    // Without a closing brace, as in "{3x", the brace is appended literally and
                    // scanning resumes right after it, so the digits are copied too.
                    if (j < template.Length && template[j] == '}')
                    {
                        // An index past the end of the argument list is replaced by nothing.
                        sb.Append(n < args.Count ? Truncate(args[n]) : "");
                        // Setting i to the closing brace lets the loop's increment step past it.
                        i = j;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Truncate(string value)
        {
            // Newlines become spaces so that an argument cannot break the step log line.
            string flat = value.Replace('\n', ' ');
            // Values are capped at 48 characters; a 60-character argument keeps its first 48
            // characters plus an ellipsis.
            return flat.Length <= 48 ? flat : flat.Substring(0, 48) + "…";
        }

        private static string Condense(IReadOnlyList<string> args)
        {
            // An empty list returns "" so the output never shows empty parentheses.
            if (args.Count == 0) return "";
            // The joined list is truncated as a whole, so many short arguments are cut together to
            // one 48-character limit.
            return "(" + Truncate(string.Join(", ", args)) + ")";
        }

        // ---- Templates ---------------------------------------------------------------------

        // Placeholders follow this machine form's positional args ({0} = first arg).
        private static readonly Dictionary<string, string> Templates = new Dictionary<string, string>
        {
            // asterExecute surface.
            ["tool:NavigateToScreen"]            = "instr_tool_navigate_to_screen",
            ["tool:OpenProject"]                 = "instr_tool_open_project",
            ["tool:OpenDeck"]                    = "instr_tool_open_deck",
            ["tool:OpenPlayfield"]               = "instr_tool_open_playfield",
            ["tool:OpenTemplateByName"]          = "instr_tool_open_template_by_name",
            ["tool:SelectTemplateByName"]        = "instr_tool_select_template_by_name",
            ["tool:SetActiveCardSide"]           = "instr_tool_set_active_card_side",
            ["tool:CreateProject"]               = "instr_tool_create_project",
            ["tool:CreateDeck"]                  = "instr_tool_create_deck",
            ["tool:CreateCardTemplate"]          = "instr_tool_create_card_template",
            ["tool:DeleteTemplate"]              = "instr_tool_delete_template",
            ["tool:DeleteProject"]               = "instr_tool_delete_project",
            ["tool:DeleteDeck"]                  = "instr_tool_delete_deck",
            ["tool:ImportAssetByPath"]           = "instr_tool_import_asset_by_path",
            ["tool:RecomputeAtlas"]              = "instr_tool_recompute_atlas",
            ["tool:AddKeywordValues"]            = "instr_tool_add_keyword_values",
            ["tool:SetKeywordRawInput"]          = "instr_tool_set_keyword_raw_input",
            ["tool:TagColorKeywordByName"]       = "instr_tool_tag_color_keyword_by_name",
            ["tool:SetFormulaText"]              = "instr_tool_set_formula_text",
            ["tool:SetupFormulaAndGenerate"]     = "instr_tool_setup_formula_and_generate",
            ["tool:SetRowQuantities"]            = "instr_tool_set_row_quantities",
            ["tool:GenerateCards"]               = "instr_tool_generate_cards",
            ["tool:EnsureTagged"]                = "instr_tool_ensure_tagged",
            ["tool:ListDeckComponents"]          = "instr_tool_list_deck_components",
            ["tool:ListKeywords"]                = "instr_tool_list_keywords",
            ["tool:ListTemplates"]               = "instr_tool_list_templates",
            ["tool:ListGenerationGroups"]        = "instr_tool_list_generation_groups",
            ["tool:GetProjectName"]              = "instr_tool_get_project_name",
            ["tool:GetTemplateDetails"]          = "instr_tool_get_template_details",
            ["tool:GetCurrentScreen"]            = "instr_tool_get_current_screen",
            ["tool:ReadProjectResource"]         = "instr_tool_read_project_resource",
            ["tool:AddBlockWithLayout"]          = "instr_tool_add_block_with_layout",
            ["tool:AddLabel"]                    = "instr_tool_add_label",
            ["tool:AddButton"]                   = "instr_tool_add_button",
            ["tool:SetBlockPropertyByName"]      = "instr_tool_set_block_property_by_name",
            ["tool:SetBlockKeywordByName"]       = "instr_tool_set_block_keyword_by_name",
            ["tool:SetBlockSymbolByName"]        = "instr_tool_set_block_symbol_by_name",
            ["tool:SetBlockImageByName"]         = "instr_tool_set_block_image_by_name",
            ["tool:SetBlockFontByName"]          = "instr_tool_set_block_font_by_name",
            ["tool:SetBlockFontSizeByName"]      = "instr_tool_set_block_font_size_by_name",
            ["tool:SetBlockAlignmentByName"]     = "instr_tool_set_block_alignment_by_name",
            ["tool:SetBlockNumberContentByName"] = "instr_tool_set_block_number_content_by_name",
            ["tool:SetBlockAutoFitByName"]       = "instr_tool_set_block_auto_fit_by_name",
            ["tool:AdjustContentToBlock"]        = "instr_tool_adjust_content_to_block",
            ["tool:AddGroupBox"]                 = "instr_tool_add_group_box",
            ["tool:CreateCornerChildrenByName"]  = "instr_tool_create_corner_children_by_name",
            ["tool:CreateChildBlockByName"]      = "instr_tool_create_child_block_by_name",
            ["tool:SetContentScale"]             = "instr_tool_set_content_scale",
            ["tool:SetContentScaleReference"]    = "instr_tool_set_content_scale_reference",
            ["tool:SetBackgroundLayerOpacity"]   = "instr_tool_set_background_layer_opacity",

            // asterPlayfield surface.
            ["tool:CreatePlayfield"]             = "instr_tool_create_playfield",
            ["tool:DeletePlayfield"]             = "instr_tool_delete_playfield",
            ["tool:ResetPlayfield"]              = "instr_tool_reset_playfield",
            ["tool:ResetProjectContents"]        = "instr_tool_reset_project_contents",
            ["tool:AddContainer"]                = "instr_tool_add_container",
            ["tool:SetContainerProperty"]        = "instr_tool_set_container_property",
            ["tool:SetContainerCardScale"]       = "instr_tool_set_container_card_scale",
            ["tool:AddGrid"]                     = "instr_tool_add_grid",
            ["tool:ClearPlayfield"]              = "instr_tool_clear_playfield",
            ["tool:SetTableColor"]               = "instr_tool_set_table_color",
            ["tool:ValidatePlayfieldLayout"]     = "instr_tool_validate_playfield_layout",
            ["tool:AddPluginToContainer"]        = "instr_tool_add_plugin_to_container",
            ["tool:AddEmptyPluginToProject"]     = "instr_tool_add_empty_plugin_to_project",
            ["tool:SetPluginSource"]             = "instr_tool_set_plugin_source",
            ["tool:SetGameRules"]                = "instr_tool_set_game_rules",
            ["tool:SetDorrovanImplementation"]        = "instr_tool_set_dorrovan_implementation",

            // Library macros.
            ["macro:deckReference"]              = "instr_macro_deck_reference",
            ["macro:bindPadToDeck"]              = "instr_macro_bind_pad_to_deck",
            ["macro:addPluginFromBlocks"]        = "instr_macro_add_plugin_from_blocks",
            ["macro:setColumn"]                  = "instr_macro_set_column",
            ["macro:attachInjectedByKey"]        = "instr_macro_attach_injected_by_key",
            ["macro:ensurePlayfieldScreen"]      = "instr_macro_ensure_playfield_screen",
            ["macro:importResource"]             = "instr_macro_import_resource",

            // Program verbs.
            ["verb:click"]                       = "instr_verb_click",
            ["verb:rightclick"]                  = "instr_verb_rightclick",
            ["verb:open"]                        = "instr_verb_open",
            ["verb:clickIfFound"]                = "instr_verb_click_if_found",
            ["verb:setInput"]                    = "instr_verb_set_input",
            ["verb:pressEnter"]                  = "instr_verb_press_enter",
            ["verb:drag"]                        = "instr_verb_drag",
            ["verb:dragTo"]                      = "instr_verb_drag_to",
            ["verb:dragToIfFound"]               = "instr_verb_drag_to_if_found",
            ["verb:moveBlock"]                   = "instr_verb_move_block",
            ["verb:waitFor"]                     = "instr_verb_wait_for",
            ["verb:waitUntil"]                   = "instr_verb_wait_until",
            ["verb:expect"]                      = "instr_verb_expect",
            ["verb:assert"]                      = "instr_verb_assert",
            ["verb:validate"]                    = "instr_verb_validate",
            ["verb:highlight"]                   = "instr_verb_highlight",
            ["verb:pause"]                       = "instr_verb_pause",
            ["verb:probe"]                       = "instr_verb_probe",
            ["verb:clear"]                       = "instr_verb_clear",
            ["verb:if"]                          = "instr_verb_if",
            ["verb:else"]                        = "instr_verb_else",
        };
    }
}
