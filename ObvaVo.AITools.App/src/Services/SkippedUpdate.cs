/*
 * Mutable holder of an update version string and a DateTime.
 */
using System;
using System.Text.Json;

namespace ObvaVo.AITools.App.Services;

public class SkippedUpdate
{
    public string Version { get; set; } = string.Empty;
    public DateTime SkippedAtUtc { get; set; }
}
