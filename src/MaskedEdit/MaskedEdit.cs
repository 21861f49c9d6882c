using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Foundation;
using UIKit;

namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// A text field that edits its text through a mask. Every edit reaches it through
    /// ShouldChangeCharacters; the field answers it itself through MaskHelper, renders MaskedText
    /// into Text and returns false, so the raw replacement is never applied.
    /// </summary>
    public class MaskedEdit : UITextField
    {
        #region 'Fields'

        /// <summary>
        /// How long EnablePasswordDelay shows the last typed character in clear.
        /// </summary>
        static readonly TimeSpan PasswordDelay = TimeSpan.FromSeconds(1);

        readonly MaskHelper maskHelper;
        string mask;
        MaskType maskType;
        char promptChar = '_';
        char passwordChar;
        CultureInfo culture = CultureInfo.CurrentCulture;
        MaskFormat valueMaskFormat;
        bool hidePromptOnLeave;
        bool hideOptionalPrompt;
        string value;
        string maskedText = string.Empty;
        Timer passwordTimer;
        #endregion

        #region 'Constructor'
        public MaskedEdit()
        {
            maskHelper = new MaskHelper(this);
            ShouldChangeCharacters = OnShouldChangeCharacters;
            EditingDidBegin += OnEditingDidBegin;
            EditingDidEnd += OnEditingDidEnd;
        }
        #endregion

        #region 'Events'
        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        public event EventHandler<MaskInputRejectedEventArgs> MaskInputRejected;
        #endregion

        #region 'Properties'

        public string Mask
        {
            get => mask;
            set
            {
                if (mask == value) return;
                mask = value;
                maskHelper.OnMaskChanged();
            }
        }

        public MaskType MaskType
        {
            get => maskType;
            set
            {
                if (maskType == value) return;
                maskType = value;
                maskHelper.OnMaskTypeChanged();
            }
        }

        public char PromptChar
        {
            get => promptChar;
            set
            {
                if (promptChar == value) return;
                char previous = promptChar;
                promptChar = value;
                maskHelper.OnPromptCharChanged(previous);
            }
        }

        /// <summary>
        /// char.MinValue turns password mode off.
        /// </summary>
        public char PasswordChar
        {
            get => passwordChar;
            set
            {
                if (passwordChar == value) return;
                char previous = passwordChar;
                passwordChar = value;
                maskHelper.OnPasswordCharChanged(previous);
            }
        }

        public CultureInfo Culture
        {
            get => culture;
            set
            {
                if (Equals(culture, value)) return;
                CultureInfo previous = culture;
                culture = value;
                maskHelper.OnCultureChanged(previous);
            }
        }

        public MaskFormat ValueMaskFormat
        {
            get => valueMaskFormat;
            set
            {
                if (valueMaskFormat == value) return;
                valueMaskFormat = value;
                // Without a mask the format changes nothing, and the text may be cleared while a
                // MaskType change waits for the mask to replay Value.
                if (!string.IsNullOrEmpty(Mask))
                    maskHelper.SetValueFromText();
            }
        }

        public MaskFormat CutCopyMaskFormat { get; set; }

        public bool HidePromptOnLeave
        {
            get => hidePromptOnLeave;
            set
            {
                if (hidePromptOnLeave == value) return;
                hidePromptOnLeave = value;
                maskHelper.OnHidePromptOnLeave();
            }
        }

        /// <summary>
        /// Optional RegEx slots take no room in the template; a change rebuilds it.
        /// </summary>
        public bool HideOptionalPrompt
        {
            get => hideOptionalPrompt;
            set
            {
                if (hideOptionalPrompt == value) return;
                hideOptionalPrompt = value;
                if (!string.IsNullOrEmpty(Mask))
                    maskHelper.OnMaskChanged();
            }
        }

        public bool EnablePasswordDelay { get; set; }

        /// <summary>
        /// True when each typed character goes through the password delay path, which places the
        /// caret itself: only with a PasswordChar set.
        /// </summary>
        internal bool UsesPasswordDelay => EnablePasswordDelay && PasswordChar != char.MinValue;

        /// <summary>
        /// The text in ValueMaskFormat. Setting it rebuilds the text from it.
        /// </summary>
        public string Value
        {
            get => value;
            set => UpdateValue(value, true);
        }

        /// <summary>
        /// Set when the user leaves the field with a required slot incomplete.
        /// </summary>
        public bool HasError { get; internal set; }

        public InputType ControlInputType { get; set; }

        internal ObservableCollection<MaskProperties> MaskWrapper { get; } = new ObservableCollection<MaskProperties>();

        /// <summary>
        /// The text as the mask holds it, rendered into Text on every change.
        /// </summary>
        internal string MaskedText
        {
            get => maskedText;
            set
            {
                maskedText = value;
                Text = value;
            }
        }

        /// <summary>
        /// The empty template, prompts and literals, of the current mask.
        /// </summary>
        internal string DisplayText { get; set; } = string.Empty;

        internal bool IsRendered { get; set; }

        /// <summary>
        /// Without a mask in password mode, the real characters behind the PasswordChar shown.
        /// </summary>
        internal string OriginalPasswordValue { get; set; } = string.Empty;

        /// <summary>
        /// Where the last character was placed, for EnablePasswordDelay.
        /// </summary>
        internal int CharPosition { get; set; }

        internal bool IsValueSetBeforeMask { get; set; }

        /// <summary>
        /// The text as it was before the current edit.
        /// </summary>
        internal string PreviousText { get; set; }

        internal bool IsValueUpdate { get; set; }

        internal bool IsFocused => IsFirstResponder;

        internal int SelectionStart => (int)GetOffsetFromPosition(BeginningOfDocument, SelectedTextRange.Start);

        int SelectionEnd => (int)GetOffsetFromPosition(BeginningOfDocument, SelectedTextRange.End);
        #endregion

        #region 'Methods'

        internal void SetSelection(int position)
        {
            UITextPosition caret = GetPosition(BeginningOfDocument, position);
            if (caret != null)
                SelectedTextRange = GetTextRange(caret, caret);
        }

        /// <summary>
        /// Stores a new value and raises ValueChanged when, and only when, it differs. With
        /// updateText the text is rebuilt from the value, starting from the empty template.
        /// </summary>
        internal void UpdateValue(string value, bool updateText)
        {
            if (this.value == value) return;
            this.value = value;
            if (updateText)
            {
                if (MaskWrapper.Count > 0 && !string.IsNullOrEmpty(MaskedText))
                    maskHelper.ResetMaskProperties();
                MaskedText = MaskWrapper.Count == 0 || string.IsNullOrEmpty(value) ? string.Empty : DisplayText;
                maskHelper.SetTextFromValue();
                maskHelper.OnHidePromptOnLeave();
            }
            ValueChanged?.Invoke(this, new ValueChangedEventArgs(value));
        }

        /// <summary>
        /// Copies the selection in CutCopyMaskFormat. Without a mask the field copies as UIKit does.
        /// </summary>
        public override void Copy(NSObject sender)
        {
            if (string.IsNullOrEmpty(Mask))
                base.Copy(sender);
            else
                UIPasteboard.General.String = maskHelper.OnCutCopy(SelectionStart, SelectionEnd);
        }

        public override void Cut(NSObject sender)
        {
            int start = SelectionStart;
            int end = SelectionEnd;
            Copy(sender);
            if (end > start)
                OnShouldChangeCharacters(this, new NSRange(start, end - start), string.Empty);
        }

        /// <summary>
        /// A backspace deletes the range before the caret, a forward delete the range at a
        /// collapsed caret; a selection is deleted as a backspace over it. The replacement is then
        /// typed character by character, with literals accepted, and each one that doesn't fit is
        /// reported through MaskInputRejected. On the empty template, a first key that isn't the
        /// literal at the caret starts at the next prompt slot.
        /// </summary>
        bool OnShouldChangeCharacters(UITextField textField, NSRange range, string replacementString)
        {
            int start = (int)range.Location;
            int end = start + (int)range.Length;
            bool isForwardDelete = end - start == 1 && replacementString.Length == 0 &&
                SelectedTextRange.IsEmpty && SelectionStart == start;
            PreviousText = MaskedText;
            if (!string.IsNullOrEmpty(Mask) && string.IsNullOrEmpty(MaskedText))
            {
                MaskedText = DisplayText;
                SetSelection(start);
            }
            if (isForwardDelete && !string.IsNullOrEmpty(Mask))
            {
                if (MaskType == MaskType.None)
                    maskHelper.TextDelete(start);
                else
                    maskHelper.RegExDelete(start, ref end);
            }
            else if (end > start)
            {
                maskHelper.BackSpace(end - 1, start - 1);
            }
            if (replacementString.Length > 0)
                maskHelper.SkipLiteralOnTemplate(replacementString[0]);
            foreach (char typedChar in replacementString)
            {
                int caretIndex = SelectionStart;
                if (!maskHelper.MatchWithMask(typedChar, true))
                    MaskInputRejected?.Invoke(this, GetRejection(caretIndex));
                else if (UsesPasswordDelay)
                    ShowTypedChar(typedChar);
            }
            maskHelper.SetValueFromText();
            return false;
        }

        /// <summary>
        /// The hint comes from the first editable slot at or after the caret.
        /// </summary>
        MaskInputRejectedEventArgs GetRejection(int caretIndex)
        {
            MaskProperties slot = FindSlot(MaskWrapper, caretIndex);
            if (slot == null)
                return new MaskInputRejectedEventArgs(caretIndex, MaskedTextResultHint.UnavailableEditPosition);
            MaskedTextResultHint hint = slot.IsDigit ? MaskedTextResultHint.DigitExpected
                : slot.IsDigitWithSign ? MaskedTextResultHint.SignedDigitExpected
                : slot.IsAlphabet ? MaskedTextResultHint.LetterExpected
                : MaskedTextResultHint.AlphanumericCharacterExpected;
            return new MaskInputRejectedEventArgs(Math.Max(caretIndex, slot.StartIndex), hint);
        }

        /// <summary>
        /// Groups are searched through their active alternative.
        /// </summary>
        static MaskProperties FindSlot(IEnumerable<MaskProperties> elements, int caretIndex)
        {
            return elements.Where(element => element.EndIndex >= caretIndex)
                .Select(element => element.GroupCollection.Count > 0
                    ? FindSlot(element.GroupCollection[element.CurrentGroupMaskIndex].GroupCollection, caretIndex)
                    : element.IsPromptChar == true ? element : null)
                .FirstOrDefault(element => element != null);
        }

        /// <summary>
        /// With EnablePasswordDelay, the character just placed at CharPosition shows in clear, and
        /// after PasswordDelay the masked text comes back.
        /// </summary>
        void ShowTypedChar(char typedChar)
        {
            if (CharPosition < 0 || CharPosition >= Text.Length) return;
            Text = Text.Remove(CharPosition, 1).Insert(CharPosition, typedChar.ToString());
            SetSelection(CharPosition + 1);
            passwordTimer ??= new Timer(_ => InvokeOnMainThread(() =>
            {
                int selection = SelectionStart;
                Text = MaskedText;
                SetSelection(selection);
            }));
            passwordTimer.Change(PasswordDelay, Timeout.InfiniteTimeSpan);
        }

        void OnEditingDidBegin(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(Mask) && !string.IsNullOrEmpty(MaskedText))
                maskHelper.ModifyPromptOnFocus(false);
            maskHelper.UpdateCursorPositionOnFocus();
        }

        void OnEditingDidEnd(object sender, EventArgs e)
        {
            HasError = maskHelper.ValidateText();
            maskHelper.OnHidePromptOnLeave();
        }
        #endregion
    }
}
