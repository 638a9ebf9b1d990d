/*
 * Checks the installer's design data: the shipped snapshot and the schema defaults, how each field
 * type validates a submitted design, that the embedded background videos match their catalog, that
 * every key the readers ask for exists in the schema, and that each icon option resolves to a
 * single code point. Design wraps a design object in a schema-1, revision-0 envelope, so each test
 * supplies only the design part. Fields and Resource read the schema and the embedded files that
 * the assertions compare against.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TallaLor.Installer;

namespace TallaLor.Tests;

// The installer's design data as InstallerDesign reads it; nothing here creates a WPF object.
public class LooksTests
{
    static readonly System.Reflection.Assembly Installer = typeof(InstallerDesign).Assembly;
    static JsonElement Fields => InstallerDesign.Schema.GetProperty("fields");

    /// <summary>
    /// Builds a full document around the given design fragment, so the constructor's validation
    /// runs on it; an invalid fragment throws from here.
    /// </summary>
    static InstallerDesign Design(string design) =>
        new(JsonDocument.Parse("{\"schema\":1,\"revision\":0,\"design\":" + design + "}").RootElement);

    static byte[] Resource(string name)
    {
        // Embedded resource names carry the installer namespace prefix, so "Backgrounds.json" is
        // looked up as TallaLor.Installer.Backgrounds.json; a missing resource throws
        // FileNotFoundException.
        using var stream = Installer.GetManifestResourceStream("TallaLor.Installer." + name) ?? throw new FileNotFoundException(name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    // The keys each reader asks for, as the code in TallaLor.Installer/src names them.
    static readonly string[] TextKeys = ["accent_color", "light_accent_color", "text_color", "light_text_color", "panel_color", "light_panel_color",
        "body_font", "caption", "window_title", "color_mode", "default_background", "default_language", "audio_track", "logo_mode", "logo_title",
        "logo_accent_title", "logo_color", "logo_highlight", "logo_accent", "logo_outline"];
    static readonly string[] FlagKeys = ["allow_background_choice", "allow_color_mode_choice", "audio_enabled", "bgm_default", "sfx_default",
        "divider_enabled", "footer_enabled", "honeycomb_enabled", "logo_enabled", "logo_motion", "logo_ring", "logo_fireflies", "logo_frost",
        "logo_sparkles", "video_enabled"];
    static readonly string[] NumberKeys = ["audio_popup_gap", "audio_start", "audio_volume", "background_dim", "content_offset", "divider_y",
        "footer_opacity", "footer_top", "honeycomb_opacity", "logo_width", "logo_x", "logo_y", "panel_opacity"];
    /// <summary>
    /// audio_track is also in TextKeys, and the Distinct in the schema comparison keeps it from
    /// counting twice.
    /// </summary>
    static readonly string[] AssetKeys = ["audio_track", "background_poster", "background_video", "footer_image", "logo_image"];
    static readonly string[] GlyphKeys = ["install_icon", "browse_icon", "done_icon", "language_icon", "location_icon", "caption_icon"];

    [Fact]
    public void The_shipped_snapshot_loads_and_every_schema_default_is_a_valid_design()
    {
        var current = InstallerDesign.Current;
        Assert.Equal(0, current.Revision);
        Assert.Empty(current.Media);
        Assert.Equal("#f3c147", current.Text("accent_color"));
        // Order sorts the option names, so the assertion holds whatever order the schema lists
        // them in.
        Assert.Equal(["dark", "light"], Fields.GetProperty("color_mode").GetProperty("options").EnumerateObject().Select(o => o.Name).Order());

        // An empty design leaves every field at its default, so each value must equal the schema's
        // default text exactly.
        var defaults = Design("{}");
        foreach (var field in Fields.EnumerateObject())
            Assert.Equal(field.Value.GetProperty("default").GetRawText(), defaults.Values[field.Name].GetRawText());

        var connection = InstallerDesign.Connection;
        Assert.Equal("", connection.GetProperty("baseUri").GetString());
        Assert.False(connection.GetProperty("preview").GetBoolean());
        Assert.Equal(@"C:\Games\Age of Ymir", connection.GetProperty("installDestination").GetString());
        Assert.True(connection.GetProperty("desktopShortcut").GetBoolean());
    }

    [Fact]
    public void A_value_that_breaks_its_field_type_or_an_unknown_key_refuses_the_design()
    {
        // A mixed-case hex colour, an empty audio track, and tab and newline in a caption are all
        // accepted, and the number reads back unchanged as 7.
        Assert.Equal(7, Design("""{"logo_motion":false,"audio_volume":7,"text_color":"#AbCdEf","color_mode":"light","audio_track":"","caption":"Tab\tand\nline"}""").Number("audio_volume"));
        // Each entry breaks one rule: a wrong JSON type, a number above 100 or not whole, a colour
        // that is not six hex digits, an option outside the list, an icon given as a raw code,
        // asset names that don't match the accepted form, a caption of 81 characters, a control
        // character, or a key the schema lacks.
        foreach (var design in new[]
        {
            """{"logo_motion":"yes"}""",
            """{"audio_volume":101}""",
            """{"audio_volume":1.5}""",
            """{"accent_color":"#f3c14"}""",
            """{"accent_color":"gold"}""",
            """{"color_mode":"sepia"}""",
            """{"install_icon":"f019"}""",
            """{"background_video":"clip.mp4"}""",
            """{"background_video":"0000000000000000000000000000000000000000000000000000000000000000.png"}""",
            "{\"caption\":\"" + new string('x', 81) + "\"}",
            """{"caption":"bell\u0007"}""",
            """{"unknown_setting":true}""",
        })
            Assert.Throws<InvalidDataException>(() => Design(design));
    }

    [Fact]
    public void The_shipped_background_videos_hash_to_the_catalog_and_every_variant_is_a_design_choice()
    {
        using var catalog = JsonDocument.Parse(Resource("Backgrounds.json"));
        var variants = catalog.RootElement.GetProperty("variants").EnumerateArray().ToArray();
        foreach (var variant in variants)
        {
            var key = variant.GetProperty("key").GetString()!;
            // The catalog stores the SHA-256 as lowercase hex, so the computed hash is lowered
            // before comparing.
            Assert.Equal(variant.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(Resource("Backgrounds." + key + ".mp4"))).ToLowerInvariant());
            Assert.NotEmpty(Resource("Backgrounds." + key + ".png"));
        }
        // Catalog variants and default_background options must match in the same order, not just
        // as sets.
        Assert.Equal(variants.Select(v => v.GetProperty("key").GetString()),
            Fields.GetProperty("default_background").GetProperty("options").EnumerateObject().Select(o => o.Name));
    }

    [Fact]
    public void Every_design_key_the_code_reads_is_a_schema_field_its_reader_accepts()
    {
        var design = InstallerDesign.Current;
        // Flag, number and glyph reads only have to not throw, while text reads must also give a
        // value.
        foreach (var key in TextKeys) Assert.NotNull(design.Text(key));
        foreach (var key in FlagKeys) design.Flag(key);
        foreach (var key in NumberKeys) design.Number(key);
        foreach (var key in AssetKeys)
        {
            Assert.Equal("asset", Fields.GetProperty(key).GetProperty("type").GetString());
            // The shipped snapshot has no media, so no asset key resolves to a file.
            Assert.Null(design.FileFor(key));
        }
        foreach (var key in GlyphKeys) design.Glyph(key);
        // The joined lists must equal the schema's field names exactly, so a schema field with no
        // reader, or a reader key missing from the schema, fails here.
        Assert.Equal(TextKeys.Concat(FlagKeys).Concat(NumberKeys).Concat(AssetKeys).Concat(GlyphKeys).Distinct().Order(),
            Fields.EnumerateObject().Select(f => f.Name).Order());
    }

    [Fact]
    public void Every_icon_choice_maps_to_a_Font_Awesome_code_point()
    {
        foreach (var key in GlyphKeys)
            foreach (var option in Fields.GetProperty(key).GetProperty("options").EnumerateObject())
            {
                // Sets only this one icon field, so every other field stays at its default.
                var glyph = Design(new JsonObject { [key] = option.Name }.ToJsonString()).Glyph(key);
                // The option's value is the code point as four lowercase hex digits, and the glyph
                // must be exactly one character.
                Assert.Equal(option.Value.GetString(), ((int)Assert.Single(glyph)).ToString("x4"));
                // U+E000 to U+F8FF is the Unicode Private Use Area, where icon fonts place their
                // glyphs.
                Assert.InRange(glyph[0], '\uE000', '\uF8FF');
            }
    }
}
