/*
 * Holds the settings that describe a studio logo: title texts, fonts, colors, outline, glow,
 * offsets, an optional mascot with size, position and rotation, and a free-form effects
 * dictionary. It has no logic of its own.
 */
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TallaLor.Installer;

internal sealed class StudioLogo
{
    /// <summary>
    /// Nullable members let a caller tell an unset value from zero or empty.
    /// </summary>
    public int? scale_percent{get;set;}public int? imagecenter_scale_percent{get;set;}public string? mode{get;set;}public string? image{get;set;}public string? title{get;set;}public string? accent_title{get;set;}public string? font{get;set;}public string? accent_font{get;set;}public string? main_color{get;set;}public string? accent_color{get;set;}public string? outline{get;set;}public string? rim{get;set;}
    /// <summary>
    /// These value-typed members read 0 or false when unset, so absent and zero look the same;
    /// effects values are untyped.
    /// </summary>
    public int outline_width{get;set;}public bool mascot_enabled{get;set;}public string? mascot{get;set;}public int mascot_size{get;set;}public int mascot_x{get;set;}public int mascot_y{get;set;}public int mascot_rotation{get;set;}public bool mascot_front{get;set;}public bool shared{get;set;}public string? source{get;set;}public int font_weight{get;set;}public string? highlight{get;set;}public string? accent_highlight{get;set;}public int glow{get;set;}public int offset_x{get;set;}public int offset_y{get;set;}public int mascot_stroke{get;set;}public Dictionary<string,object?>? effects{get;set;}
}
