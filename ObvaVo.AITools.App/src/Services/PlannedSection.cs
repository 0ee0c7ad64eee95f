/*
 * Record for one planned page section: point list, page size, optional properties, rotations and
 * backout point lists.
 */
using System.Collections.Generic;
using BelveRia.SDK.Models.Common;

namespace ObvaVo.AITools.App.Services;

internal record PlannedSection(
    string PageId,
    List<Vector> Points,
    int PageWidth,
    int PageHeight,
    Dictionary<string, string>? Properties = null,
    List<double>? Rotations = null,
    List<List<Vector>>? Backouts = null);
