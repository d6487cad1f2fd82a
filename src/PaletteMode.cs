namespace SandevistanAfterimage
{
    // The afterimage colour palettes. The values are the ones the ColorPaletteV2 setting stores.
    public enum PaletteMode
    {
        DavidCyanGreen = 0,
        Cyberpsycho = 1,
        Blackwall = 2
    }
}
