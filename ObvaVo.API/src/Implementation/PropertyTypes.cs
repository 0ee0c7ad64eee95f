namespace ObvaVo.API.Implementation
{
    /// <summary>
    /// Numeric values are passed straight to the application, so they must not be renumbered.
    /// </summary>
    public enum PropertyTypes
    {
        Number = 0,
        Color = 1,
        Text = 2,
        Memo = 3,
        CheckBox = 4,
        Path = 5,
        Image = 6,
        LargeImage = 7,
        Type = 8,
        Script = 9,
        File = 10,
        LargeFile = 11,
        FileName = 12,
        ConnectionString = 13,
        Slider = 14,
        Dimension = 15,

        // Aliases under the names the app's callers use; same values as the kinds above.
        ptNumber = Number,
        ptColor = Color,
        ptString = Text,
        ptBoolean = CheckBox
    }
}
