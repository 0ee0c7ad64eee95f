namespace ObvaVo.AITools.App.ViewModels;

/// <summary>Selects which takeoff tab the user is on. Drives exclusion treatment + analyzers.</summary>
public enum TakeoffTypeTab { Linear, Area, Count }
