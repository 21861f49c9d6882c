/*
 * Carries the character position and MaskedTextResultHint of rejected masked input to event
 * handlers.
 */
using System;
using System.ComponentModel;

namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// Event arguments for the MaskInputRejected event.
    /// </summary>
    public class MaskInputRejectedEventArgs : EventArgs
    {
        public MaskInputRejectedEventArgs(int position, MaskedTextResultHint rejectionHint)
        {
            this.Position = position;
            this.RejectionHint = rejectionHint;
        }

        /// <summary>
        /// Only code in this assembly can change it after construction; handlers elsewhere can only
        /// read it.
        /// </summary>
        public int Position { get; internal set; }

        public MaskedTextResultHint RejectionHint { get; internal set; }
    }
}
