namespace DORROVAN.Shared.Localization;

/// <summary>
/// The English strings behind the flat keys the shared library looks up. Placeholders ({0}, {1})
/// are filled by the callers' string.Format.
/// </summary>
public static class LocaleKeys
{
    public static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["card_back_image_layer_name"] = "Card Back Image",
        ["game_card_designed_by"] = "Designed by {0}",
        ["game_card_title"] = "{0}",
        ["host_landing_name_rules"] = "Names may use letters, numbers and spaces.",
        ["instr_generic_macro"] = "Run {0}",
        ["instr_generic_tool"] = "Use {0}",
        ["instr_generic_verb"] = "{0} {1}",
        ["lm_access_badge_private"] = "Private",
        ["lm_access_badge_public"] = "Public",
        ["lm_access_badge_shared"] = "Shared ({0})",
        ["lm_access_private"] = "Private",
        ["lm_access_public"] = "Public (read only)",
        ["lm_access_public_and_shared"] = "Public, and shared with {0} people",
        ["lm_access_public_collab"] = "Public (collaborative)",
        ["lm_access_shared_with"] = "Shared with {0} people (read only)",
        ["lm_access_shared_with_can_edit"] = "Shared with {0} people (can edit)",
        ["lm_access_shared_with_you"] = "Shared with you (read only)",
        ["lm_access_shared_with_you_can_edit"] = "Shared with you (can edit)",
        ["lm_by_author"] = "by {0}",
        ["lm_category_dorrovan_generic"] = "Generic Sets",
        ["lm_category_my_prototypes"] = "My Prototypes",
        ["lm_category_public_games"] = "Public Games",
        ["lobby_players_range"] = "{0}-{1} players",
        ["open_invite_seats_many"] = "{0} seats open",
        ["open_invite_seats_single"] = "1 seat open",
        ["open_invite_seats_unknown"] = "Seats open",
        ["sfx_blend_color"] = "Color",
        ["sfx_blend_darken"] = "Darken",
        ["sfx_blend_difference"] = "Difference",
        ["sfx_blend_lighten"] = "Lighten",
        ["sfx_blend_luminosity"] = "Luminosity",
        ["sfx_blend_multiply"] = "Multiply",
        ["sfx_blend_normal"] = "Normal",
        ["sfx_blend_overlay"] = "Overlay",
        ["sfx_blend_screen"] = "Screen",
        ["sfx_blend_soft_light"] = "Soft Light",
        ["sfx_effect_bevel_emboss"] = "Bevel & Emboss",
        ["sfx_effect_color_overlay"] = "Color Overlay",
        ["sfx_effect_contour"] = "Contour",
        ["sfx_effect_drop_shadow"] = "Drop Shadow",
        ["sfx_effect_gradient_overlay"] = "Gradient Overlay",
        ["sfx_effect_inner_glow"] = "Inner Glow",
        ["sfx_effect_inner_shadow"] = "Inner Shadow",
        ["sfx_effect_outer_glow"] = "Outer Glow",
        ["sfx_effect_pattern_overlay"] = "Pattern Overlay",
    };
}
