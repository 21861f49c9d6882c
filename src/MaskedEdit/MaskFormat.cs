namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// What a value or a copied text keeps of the masked text.
    /// </summary>
    public enum MaskFormat
    {
        ExcludePromptAndLiterals,
        IncludeLiteralsAndExcludePrompts,
        ExcludeLiteralsAndIncludePrompts,
        IncludeLiteralsAndPrompts
    }
}
