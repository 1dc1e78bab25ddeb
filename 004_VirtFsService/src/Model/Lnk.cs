namespace VirtFsService.Model
{
    /// <summary>
    /// A shortcut (.lnk) of a cap: where it lies and what it starts (the shape of PelteTia's
    /// LnkUtil.Lnk).
    /// </summary>
    public class Lnk
    {
        public string Location { get; set; }

        public int IconIndex { get; set; }

        public string IconLocation { get; set; }

        public string Arguments { get; set; }

        public string Description { get; set; }

        public int Hotkey { get; set; }

        public string Target { get; set; }

        public int ShowCommand { get; set; }

        public string WorkingDirectory { get; set; }
    }
}
