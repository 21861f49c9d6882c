using System;

namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// Event arguments for the ValueChanged event.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {

        /// <summary>
        /// Carries the text as it was when the event was raised; the setter is internal.
        /// </summary>
        public ValueChangedEventArgs(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// The underlying original text.
        /// <seealso cref="MaskedEdit.Value"/>
        /// </summary>
        public string Value { get; internal set; }
    }
}
