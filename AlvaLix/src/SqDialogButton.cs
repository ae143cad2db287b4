namespace AlvaLix
{
    /// <summary>Configuration for a single button in an <see cref="SqDialog"/>.</summary>
    public class SqDialogButton
    {
        /// <summary>Button label. Use "_" prefix for accelerator key (e.g. "_OK").</summary>
        public string Label { get; set; }

        /// <summary>Value returned when this button is activated.</summary>
        public SqDialogResult Result { get; set; }

        /// <summary>When true the button uses the accent highlight color.</summary>
        public bool IsPrimary { get; set; }

        /// <summary>When true pressing Escape or clicking the overlay activates this button.</summary>
        public bool IsCancel { get; set; }

        /// <summary>When true this button receives focus when the dialog opens.</summary>
        public bool IsDefault { get; set; }

        /// <summary>Initialises a new <see cref="SqDialogButton"/> with the specified label, result, and role flags.</summary>
        public SqDialogButton(string label, SqDialogResult result = SqDialogResult.None,
                              bool isPrimary = false, bool isCancel = false, bool isDefault = false)
        {
            Label     = label;
            Result    = result;
            IsPrimary = isPrimary;
            IsCancel  = isCancel;
            IsDefault = isDefault;
        }
    }
}
