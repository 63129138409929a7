using lanrovel.shared.BGUI;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.Tests;

public class SharedContractsTests
{
    [Fact]
    public void SnakeSerializerWritesAndReadsSnakeCaseNames()
    {
        // The JSON uses snake_case names, and they bind to the PascalCase properties.
        var manifest = CatalogManifest.DeserializeCatalogManifest(
            """{"version":3,"last_modified_at":1700000000,"own_assets":[{"asset_path":"a/b.json","store_path":"s/1","version":2}]}""");

        Assert.Equal(3, manifest.Version);
        Assert.Equal(1700000000, manifest.LastModifiedAt);
        Assert.Equal("s/1", Assert.Single(manifest.OwnAssets).StorePath);
        var json = manifest.Serialize();
        // Writing back produces the same snake_case names.
        Assert.Contains("\"own_assets\":[{\"asset_path\":\"a/b.json\",\"store_path\":\"s/1\"", json);
        Assert.Contains("\"last_modified_at\":1700000000", json);
    }

    [Fact]
    public void PkceS256ChallengeMatchesRfc7636Example()
    {
        const string verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";

        // S256 is base64url of the SHA-256 of the verifier, without padding.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", PKCEHelper.ComputeS256CodeChallenge(verifier));
    }

    [Fact]
    public void PluginKeyMatchesSpellingVariantsOfOnePlugin()
    {
        // Spaces, hyphens, underscores and case are removed, so spellings of one name share a key.
        Assert.Equal("enforcemaxcards", PluginKey.ToKey("Enforce Max-Cards"));
        Assert.Equal(PluginKey.ToKey("FeltRules"), PluginKey.ToKey("felt_rules"));
        Assert.NotEqual(PluginKey.ToKey("FeltRules"), PluginKey.ToKey("FeltTurnGate"));
    }
}
