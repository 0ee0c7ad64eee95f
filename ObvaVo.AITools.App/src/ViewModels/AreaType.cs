namespace ObvaVo.AITools.App.ViewModels;

/// <summary>ObvaVo's two area sections: actual footprint vs. walls-subtracted net area.</summary>
public enum AreaType { Footprint, NetArea }
