/*
 * Checks the binding between a MaskedEdit and a MaskedEditorFrame joined through Host.Attach.
 * Frame settings must reach the field both at attach and on later changes. Typed text, focus and
 * the return key must flow back to the frame, and input and return types must choose the keyboard
 * and toolbar. Detach must cut both directions.
 */
using System.Collections.Generic;
using SolmeTix;
using UIKit;
using Xunit;

namespace SolmeTix.MaskedEdit.Tests
{
    public class BindingTests
    {
        [Fact]
        public void TheFramesSettingsReachTheFieldAtAttachAndLater()
        {
            var field = new MaskedEdit { Placeholder = "own hint" };
            var frame = new MaskedEditorFrame
            {
                Text = "5551234567",
                Mask = "(000) 000-0000",
                InputType = InputType.Phone,
                ReturnKeyType = EditorRequestType.Go,
                PromptChar = '*',
                MaskFormat = MaskFormat.IncludeLiteralsAndExcludePrompts,
            };
            // Attach lays the frame's 5551234567 into (000) 000-0000 as (555) 123-4567, and
            // frame.Text must then equal the field's Value.
            Host.Attach(field, frame);
            Assert.Equal("(555) 123-4567", field.Text);
            Assert.Equal(field.Value, frame.Text);
            // Without a DisplayHint the field keeps its own placeholder; once a hint is set, it
            // replaces the placeholder.
            Assert.Equal("own hint", field.Placeholder);
            Assert.Equal(UIKeyboardType.PhonePad, field.KeyboardType);
            Assert.Equal(InputType.Phone, field.ControlInputType);
            // UIReturnKeyType has no Go member, and Go is expected to show as Continue.
            Assert.Equal(UIReturnKeyType.Continue, field.ReturnKeyType);
            Assert.Equal('*', field.PromptChar);

            frame.DisplayHint = "Phone";
            // The mask changes before the text here, and 1112223333 is expected laid out as
            // 111-2223333.
            frame.Mask = "000-0000000";
            frame.Text = "1112223333";
            // A null prompt on the frame must leave the field's '*' in place.
            frame.PromptChar = null;
            frame.ReturnKeyType = EditorRequestType.Send;
            Assert.Equal("Phone", field.Placeholder);
            Assert.Equal("111-2223333", field.Text);
            Assert.Equal('*', field.PromptChar);
            Assert.Equal(UIReturnKeyType.Send, field.ReturnKeyType);
        }

        [Fact]
        public void AFramesTextIsKeptWhenARegExMaskComesWithAnotherFormat()
        {
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame
            {
                Text = "XY-123",
                Mask = @"[A-Z]{2}-\d{3}",
                MaskType = MaskType.RegEx,
                MaskFormat = MaskFormat.IncludeLiteralsAndExcludePrompts,
            };
            // The frame's text already holds the '-' literal, and with
            // IncludeLiteralsAndExcludePrompts both sides must show XY-123, with the literal not
            // doubled.
            Host.Attach(field, frame);
            Assert.Equal("XY-123", field.Text);
            Assert.Equal("XY-123", frame.Text);
            field.BecomeFirstResponder();
            // Going by the expected text, the backspace removes the 3 and the 9 takes its slot,
            // and frame.Text follows the edit.
            field.Type("\b9");
            Assert.Equal("XY-129", field.Text);
            Assert.Equal("XY-129", frame.Text);

            var later = new MaskedEdit();
            var laterFrame = new MaskedEditorFrame();
            Host.Attach(later, laterFrame);
            // Settings arrive one at a time after attach, with the mask last, yet the literal-free
            // 5551234 must end up as 555-1234.
            laterFrame.Text = "5551234";
            laterFrame.MaskType = MaskType.RegEx;
            laterFrame.MaskFormat = MaskFormat.IncludeLiteralsAndExcludePrompts;
            laterFrame.Mask = @"\d{3}-\d{4}";
            Assert.Equal("555-1234", later.Text);
        }

        [Fact]
        public void ThePasswordInputTypeTurnsSecureEntryOnAndAnotherTypeOff()
        {
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame { InputType = InputType.Password };
            // Password turns SecureTextEntry on, Email turns it off with the EmailAddress
            // keyboard, and Number gives DecimalPad.
            Host.Attach(field, frame);
            Assert.True(field.SecureTextEntry);
            frame.InputType = InputType.Email;
            Assert.False(field.SecureTextEntry);
            Assert.Equal(UIKeyboardType.EmailAddress, field.KeyboardType);
            frame.InputType = InputType.Number;
            Assert.Equal(UIKeyboardType.DecimalPad, field.KeyboardType);
        }

        [Fact]
        public void TypingFocusAndReturnReachTheFrame()
        {
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame { Mask = "(000) 000-0000", ReturnKeyType = EditorRequestType.Search };
            var requests = new List<EditorRequestType>();
            frame.EditorActionRequested += (s, request) => requests.Add(request);
            Host.Attach(field, frame);

            field.BecomeFirstResponder();
            Assert.True(frame.Active);
            field.Type("555");
            // The frame's MaskFormat stays at ExcludePromptAndLiterals, so after three digits the
            // frame holds 555, without parenthesis or prompts.
            Assert.Equal("555", frame.Text);
            // The return key inserts nothing and reaches the frame as a single request of its
            // ReturnKeyType, Search.
            field.InsertText("\n");
            Assert.Equal(new[] { EditorRequestType.Search }, requests);
            field.ResignFirstResponder();
            Assert.False(frame.Active);
            Assert.Equal("555", frame.Text);
        }

        [Fact]
        public void TheDoneToolbarIsAddedRelabelledAndRemoved()
        {
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame { DoneToolbarRequired = true, ReturnKeyType = EditorRequestType.Next };
            var requests = new List<EditorRequestType>();
            frame.EditorActionRequested += (s, request) => requests.Add(request);
            Host.Attach(field, frame);

            // The toolbar's second item is taken as the button whose title follows ReturnKeyType
            // until DoneToolbarButtonName is set.
            UIBarButtonItem button = ((UIToolbar)field.InputAccessoryView).Items[1];
            Assert.Equal("Next", button.Title);
            button.Tap();
            Assert.Equal(new[] { EditorRequestType.Next }, requests);

            frame.ReturnKeyType = EditorRequestType.Done;
            Assert.Equal("Done", ((UIToolbar)field.InputAccessoryView).Items[1].Title);
            frame.DoneToolbarButtonName = "OK";
            Assert.Equal("OK", ((UIToolbar)field.InputAccessoryView).Items[1].Title);
            frame.DoneToolbarRequired = false;
            Assert.Null(field.InputAccessoryView);
        }

        [Fact]
        public void AfterDetachFrameAndFieldNoLongerReachEachOther()
        {
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame { Mask = "0000" };
            var controller = Host.Attach(field, frame);
            field.BecomeFirstResponder();
            field.Type("12");
            // After Detach the mask change stays on the frame: the field keeps 0000 and shows
            // 123_, the frame keeps 12, and losing focus leaves Active true.
            controller.Detach();

            frame.Mask = "00-00";
            field.Type("3");
            Assert.Equal("123_", field.Text);
            Assert.Equal("12", frame.Text);
            field.ResignFirstResponder();
            Assert.True(frame.Active);
        }
    }
}
