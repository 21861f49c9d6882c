// Stand-in for Apple's UIKit, which cannot run on Linux: only the members that this project
// calls, behaving as UIKit does where the field relies on it. Nothing is drawn.
using System;
using Foundation;

namespace UIKit
{
    public enum UIReturnKeyType { Default, Next, Search, Send, Done, Continue }

    public enum UIKeyboardType { Default, PhonePad, EmailAddress, DecimalPad }

    public enum UIBarStyle { Default }

    public enum UIBarButtonSystemItem { FlexibleSpace }

    public enum UIBarButtonItemStyle { Done }

    public delegate bool UITextFieldCondition(UITextField textField);

    public delegate bool UITextFieldChange(UITextField textField, NSRange range, string replacementString);

    public class UIResponder : NSObject
    {
        public virtual bool IsFirstResponder { get; private set; }

        public virtual bool BecomeFirstResponder()
        {
            IsFirstResponder = true;
            return true;
        }

        public virtual bool ResignFirstResponder()
        {
            IsFirstResponder = false;
            return true;
        }

        public virtual void ReloadInputViews()
        {
        }

        public virtual void Cut(NSObject sender)
        {
        }

        public virtual void Copy(NSObject sender)
        {
        }

        public virtual void Paste(NSObject sender)
        {
        }
    }

    public class UIView : UIResponder
    {
        public virtual void SizeToFit()
        {
        }
    }

    public class UIControl : UIView
    {
        public event EventHandler EditingDidBegin;
        public event EventHandler EditingChanged;
        public event EventHandler EditingDidEnd;

        private protected void RaiseEditingDidBegin() => EditingDidBegin?.Invoke(this, EventArgs.Empty);
        private protected void RaiseEditingChanged() => EditingChanged?.Invoke(this, EventArgs.Empty);
        private protected void RaiseEditingDidEnd() => EditingDidEnd?.Invoke(this, EventArgs.Empty);
    }

    public class UIToolbar : UIView
    {
        public virtual UIBarStyle BarStyle { get; set; }
        public virtual UIBarButtonItem[] Items { get; set; }
    }

    public class UIBarButtonItem : NSObject
    {
        public UIBarButtonItem(UIBarButtonSystemItem systemItem)
        {
        }

        public UIBarButtonItem(string title, UIBarButtonItemStyle style, EventHandler handler)
        {
            Title = title;
            Clicked += handler;
        }

        public event EventHandler Clicked;

        public virtual string Title { get; set; }

        /// <summary>
        /// Stands for the user's finger on the button.
        /// </summary>
        public void Tap() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class UIPasteboard : NSObject
    {
        public static UIPasteboard General { get; } = new UIPasteboard();

        public virtual string String { get; set; }
    }

    /// <summary>
    /// An offset into the text; UIKit keeps it opaque.
    /// </summary>
    public class UITextPosition : NSObject
    {
        internal readonly int Offset;

        internal UITextPosition(int offset) => Offset = offset;
    }

    public class UITextRange : NSObject
    {
        internal UITextRange(UITextPosition start, UITextPosition end)
        {
            Start = start;
            End = end;
        }

        public virtual UITextPosition Start { get; }
        public virtual UITextPosition End { get; }
        public virtual bool IsEmpty => Start.Offset == End.Offset;
    }

    public class UITextField : UIControl
    {
        string text = string.Empty;
        int selectionStart;
        int selectionEnd;

        /// <summary>
        /// As in UIKit, a null text reads back as empty, and setting the text puts the caret at
        /// its end.
        /// </summary>
        public virtual string Text
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                selectionStart = selectionEnd = text.Length;
            }
        }

        public virtual string Placeholder { get; set; }
        public virtual UIReturnKeyType ReturnKeyType { get; set; }
        public virtual UIKeyboardType KeyboardType { get; set; }
        public virtual bool SecureTextEntry { get; set; }
        public virtual UIView InputAccessoryView { get; set; }
        public UITextFieldCondition ShouldReturn { get; set; }
        public UITextFieldChange ShouldChangeCharacters { get; set; }

        public override bool BecomeFirstResponder()
        {
            if (IsFirstResponder)
                return true;
            base.BecomeFirstResponder();
            RaiseEditingDidBegin();
            return true;
        }

        public override bool ResignFirstResponder()
        {
            if (!IsFirstResponder)
                return true;
            base.ResignFirstResponder();
            RaiseEditingDidEnd();
            return true;
        }

        public virtual UITextPosition BeginningOfDocument => new UITextPosition(0);

        /// <summary>
        /// A null range is ignored, as UIKit does.
        /// </summary>
        public virtual UITextRange SelectedTextRange
        {
            get => new UITextRange(new UITextPosition(selectionStart), new UITextPosition(selectionEnd));
            set
            {
                if (value == null)
                    return;
                selectionStart = value.Start.Offset;
                selectionEnd = value.End.Offset;
            }
        }

        /// <summary>
        /// Null outside the text, as in UIKit.
        /// </summary>
        public virtual UITextPosition GetPosition(UITextPosition fromPosition, nint offset)
        {
            nint position = fromPosition.Offset + offset;
            return position < 0 || position > text.Length ? null : new UITextPosition((int)position);
        }

        public virtual nint GetOffsetFromPosition(UITextPosition fromPosition, UITextPosition toPosition)
            => toPosition.Offset - fromPosition.Offset;

        public virtual UITextRange GetTextRange(UITextPosition fromPosition, UITextPosition toPosition)
            => fromPosition.Offset <= toPosition.Offset ? new UITextRange(fromPosition, toPosition) : new UITextRange(toPosition, fromPosition);

        /// <summary>
        /// A key of the user's keyboard. The return key asks ShouldReturn and inserts nothing.
        /// </summary>
        public virtual void InsertText(string text)
        {
            if (text == "\n")
            {
                ShouldReturn?.Invoke(this);
                return;
            }
            Replace(selectionStart, selectionEnd, text);
        }

        /// <summary>
        /// The backspace key: the selection, or else the character before the caret.
        /// </summary>
        public virtual void DeleteBackward()
        {
            if (selectionEnd > selectionStart)
                Replace(selectionStart, selectionEnd, string.Empty);
            else if (selectionStart > 0)
                Replace(selectionStart - 1, selectionStart, string.Empty);
        }

        /// <summary>
        /// The forward delete key of a hardware keyboard: the selection, or else the character
        /// after the caret.
        /// </summary>
        public void DeleteForward()
        {
            if (selectionEnd > selectionStart)
                Replace(selectionStart, selectionEnd, string.Empty);
            else if (selectionStart < text.Length)
                Replace(selectionStart, selectionStart + 1, string.Empty);
        }

        public override void Copy(NSObject sender)
        {
            if (selectionEnd > selectionStart)
                UIPasteboard.General.String = text.Substring(selectionStart, selectionEnd - selectionStart);
        }

        public override void Cut(NSObject sender)
        {
            Copy(sender);
            if (selectionEnd > selectionStart)
                Replace(selectionStart, selectionEnd, string.Empty);
        }

        public override void Paste(NSObject sender)
        {
            if (!string.IsNullOrEmpty(UIPasteboard.General.String))
                Replace(selectionStart, selectionEnd, UIPasteboard.General.String);
        }

        /// <summary>
        /// An edit of the user's: applied, with the caret after it, only when ShouldChangeCharacters
        /// allows it, and then reported through EditingChanged.
        /// </summary>
        void Replace(int start, int end, string replacement)
        {
            if (ShouldChangeCharacters != null && !ShouldChangeCharacters(this, new NSRange(start, end - start), replacement))
                return;
            text = text.Remove(start, end - start).Insert(start, replacement);
            selectionStart = selectionEnd = start + replacement.Length;
            RaiseEditingChanged();
        }
    }
}
