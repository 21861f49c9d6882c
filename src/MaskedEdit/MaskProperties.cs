using System.Collections.ObjectModel;

namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// One element of a parsed mask: a literal, a prompt slot, or a group whose GroupCollection
    /// holds its alternatives, each an element whose GroupCollection holds its slots.
    /// </summary>
    internal class MaskProperties
    {
        public string MaskData { get; set; } = string.Empty;
        public string RegularExpression { get; set; }
        public int MinimumRepetition { get; set; } = 1;
        public int MaximumRepetition { get; set; } = 1;
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public bool? IsLiteral { get; set; }
        public bool? IsPromptChar { get; set; }
        public bool? IsUpperCase { get; set; }
        public bool IsEscapeChar { get; set; }
        public bool IsOptional { get; set; }
        public bool IsDigit { get; set; }
        public bool IsDigitWithSign { get; set; }
        public bool IsAlphabet { get; set; }
        public bool IsAlphaNumeric { get; set; }
        public bool IsGrouping { get; set; }
        public bool IsAlternation { get; set; }
        public int CurrentGroupMaskIndex { get; set; }
        public ObservableCollection<MaskProperties> GroupCollection { get; set; } = new ObservableCollection<MaskProperties>();
    }
}
