namespace SolmeTix.MaskedEdit
{
    public enum MaskType
    {
        /// <summary>A fixed mask of one character a position, such as (000) 000-0000.</summary>
        None,
        /// <summary>A regular-expression-like mask, such as \d{3}-\d{2,4}.</summary>
        RegEx
    }
}
