/*
 * Exercises the field's display options on a focused field built by Host.Field: prompts hidden on
 * leaving or for optional regex parts, a password character with or without a delay, the format
 * used for cut and copy, and a new prompt character or culture. Each test drives the field with
 * keys, selections, focus changes and property sets. It then compares Text, which holds what the
 * user sees, with Value, which holds what the mask format keeps. The copy and cut test reads the
 * process-wide UIPasteboard, so it relies on test parallelization being turned off for the
 * assembly.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UIKit;
using Xunit;

namespace SolmeTix.MaskedEdit.Tests
{
    public class FieldOptionsTests
    {
        [Fact]
        public void LeavingHidesThePromptsAndFocusingShowsThemAgain()
        {
            var field = Host.Field("(000) 000-0000");
            field.HidePromptOnLeave = true;
            field.Type("555");
            field.ResignFirstResponder();
            Assert.Equal("(555) -", field.Text);
            // Only three of the ten required digits are filled, so leaving marks an error; once
            // all ten are typed, leaving again clears it.
            Assert.True(field.HasError);

            // Refocusing restores the prompts and puts the caret at 4, the first empty slot after
            // "(555", not at the end of the text.
            field.BecomeFirstResponder();
            Assert.Equal("(555) ___-____", field.Text);
            Assert.Equal(4, field.Caret());
            field.Type("1234567");
            field.ResignFirstResponder();
            Assert.False(field.HasError);
        }

        [Fact]
        public void ChangingHidePromptOnLeaveWhileUnfocusedAppliesAtOnce()
        {
            var field = Host.Field("(000) 000-0000");
            field.Type("555");
            field.ResignFirstResponder();
            Assert.Equal("(555) ___-____", field.Text);
            field.HidePromptOnLeave = true;
            Assert.Equal("(555) -", field.Text);
            // A Value set while unfocused is also rendered with prompts hidden: "1" takes the
            // first slot and the empty slots vanish, while the literals stay.
            field.Value = "1";
            Assert.Equal("(1) -", field.Text);
        }

        [Fact]
        public void AnUntouchedFieldHasNoError()
        {
            var field = Host.Field("(000) 000-0000");
            // Leaving a field nobody typed in raises no error although its required slots are
            // empty, and its text stays empty instead of showing the template.
            field.ResignFirstResponder();
            Assert.False(field.HasError);
            Assert.Equal("", field.Text);
        }

        [Fact]
        public void HideOptionalPromptRebuildsTheTemplate()
        {
            var field = Host.Field(@"\d\d{2}?", MaskType.RegEx);
            field.Type("1");
            Assert.Equal("1__", field.Text);
            // Turning the option on rebuilds the template at once and drops the prompts of the
            // last two slots, which later digits still fill.
            field.HideOptionalPrompt = true;
            Assert.Equal("1", field.Text);
            field.Type("23");
            Assert.Equal("123", field.Text);
        }

        [Fact]
        public void APasswordCharHidesTypedCharactersButNotTheValue()
        {
            var field = Host.Field("0000");
            field.PasswordChar = '*';
            field.Type("1234");
            Assert.Equal("****", field.Text);
            Assert.Equal("1234", field.Value);
            field.PasswordChar = '#';
            Assert.Equal("####", field.Text);
            field.PasswordChar = char.MinValue;
            Assert.Equal("1234", field.Text);
        }

        [Fact]
        public void APasswordCharWithoutAMask()
        {
            var field = Host.Field(null);
            field.PasswordChar = '*';
            field.Type("abc");
            Assert.Equal("***", field.Text);
            Assert.Equal("abc", field.Value);
            field.Type("\b");
            Assert.Equal("**", field.Text);
            Assert.Equal("ab", field.Value);
        }

        [Fact]
        public void APasswordCharInARegExMaskKeepsTheRealValue()
        {
            var field = Host.Field(@"\d{2}-\d{4}", MaskType.RegEx);
            field.PasswordChar = '*';
            field.Type("12345");
            Assert.Equal("**-***_", field.Text);
            Assert.Equal("12345", field.Value);
            // Switching ValueMaskFormat re-reads the stored characters, so the real digits come
            // back together with the '-' and the prompt.
            field.ValueMaskFormat = MaskFormat.IncludeLiteralsAndPrompts;
            Assert.Equal("12-345_", field.Value);
        }

        [Fact]
        public void APasswordCharKeepsWhatAGroupHolds()
        {
            // The test expects the letters that pick the group's branch to stay readable, so only
            // the digit slot is masked, even after it is retyped.
            var field = Host.Field(@"(ab|cd)\d", MaskType.RegEx, MaskFormat.IncludeLiteralsAndExcludePrompts);
            field.Type("ab5");
            field.PasswordChar = '*';
            Assert.Equal("ab*", field.Text);
            field.Type("\b6");
            Assert.Equal("ab*", field.Text);
            Assert.Equal("ab6", field.Value);
            field.PasswordChar = char.MinValue;
            Assert.Equal("ab6", field.Text);

            var empty = Host.Field(@"(ab|cd)\d", MaskType.RegEx);
            empty.PasswordChar = '*';
            empty.Type("8");
            // The caret goes to the end of the three slots before the second 8, and the expected
            // text has both group slots still empty.
            empty.Select(3, 3);
            empty.Type("8");
            Assert.Equal("__*", empty.Text);
            empty.Type("\b");
            Assert.Equal("___", empty.Text);

            var optional = Host.Field(@"(ab|cd)?\d", MaskType.RegEx, MaskFormat.IncludeLiteralsAndExcludePrompts);
            optional.PasswordChar = '*';
            optional.Type("cd5");
            Assert.Equal("cd5", optional.Value);
            optional.PasswordChar = char.MinValue;
            Assert.Equal("cd5", optional.Text);

            var untyped = Host.Field(@"(ab|cd)?\d", MaskType.RegEx, MaskFormat.ExcludeLiteralsAndIncludePrompts);
            untyped.PasswordChar = '*';
            untyped.Type("5");
            Assert.Equal("5", untyped.Value);

            var trailing = Host.Field(@"\d{3}(-\d{4})?", MaskType.RegEx, MaskFormat.IncludeLiteralsAndExcludePrompts);
            trailing.PasswordChar = '*';
            trailing.Type("123");
            Assert.Equal("123", trailing.Value);
            trailing.Type("-4567");
            Assert.Equal("123-4567", trailing.Value);
            trailing.PasswordChar = char.MinValue;
            Assert.Equal("123-4567", trailing.Text);

            // Typing into the inner alternative also takes up the outer optional group, and y
            // appears in Value because literals are included.
            var nested = Host.Field(@"(x(ab|cd)?\d)?y", MaskType.RegEx, MaskFormat.IncludeLiteralsAndExcludePrompts);
            nested.PasswordChar = '*';
            nested.Type("xab1");
            Assert.Equal("xab1y", nested.Value);

            // A key that no alternative takes leaves the group's data as it was.
            var refused = Host.Field(@"(ab|cd)?\d", MaskType.RegEx);
            refused.Type("a");
            refused.Select(0, 0);
            refused.Type("9");
            refused.PasswordChar = '*';
            Assert.Equal("a__", refused.Text);
        }

        [Fact]
        public void PasswordAndPromptCharMustDiffer()
        {
            // The two characters are checked against each other from either side: '_' is the
            // prompt here, and '*' collides once it is the password character.
            var field = Host.Field("0000");
            Assert.Throws<ArgumentException>(() => field.PasswordChar = '_');
            var other = Host.Field("0000");
            other.PasswordChar = '*';
            Assert.Throws<ArgumentException>(() => other.PromptChar = '*');
        }

        [Fact]
        public void PasswordDelayShowsTheLastCharacterForAMoment()
        {
            var field = Host.Field("0000");
            field.PasswordChar = '*';
            field.EnablePasswordDelay = true;
            field.Type("12");
            Assert.Equal("*2__", field.Text);
            Assert.Equal(2, field.Caret());
            // The masking of the last character happens later on its own, so the test polls for up
            // to five seconds instead of sleeping for a fixed time.
            var clock = Stopwatch.StartNew();
            while (field.Text != "**__" && clock.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(50);
            Assert.Equal("**__", field.Text);
        }

        [Fact]
        public void PasswordDelayWithoutAPasswordCharStillMovesTheCaret()
        {
            // With no password character there is nothing to hide, yet the fourth digit must still
            // step over the '-' literal.
            var field = Host.Field(@"\d{3}-\d{2}", MaskType.RegEx);
            field.EnablePasswordDelay = true;
            field.Type("1234");
            Assert.Equal("123-4_", field.Text);
        }

        [Fact]
        public void CopyAndCutUseCutCopyMaskFormat()
        {
            var field = Host.Field("(000) 000-0000");
            field.Type("5551234567");
            field.Select(0, 14);
            field.Copy(null);
            Assert.Equal("5551234567", UIPasteboard.General.String);
            // After the format switch, Cut puts the literals on the pasteboard, then empties every
            // slot while the literals and prompts stay in Text.
            field.CutCopyMaskFormat = MaskFormat.IncludeLiteralsAndExcludePrompts;
            field.Cut(null);
            Assert.Equal("(555) 123-4567", UIPasteboard.General.String);
            Assert.Equal("(___) ___-____", field.Text);
            Assert.Equal("", field.Value);
        }

        [Fact]
        public void ANewPromptCharRendersTheTextAndTemplate()
        {
            var field = Host.Field("(000) 000-0000");
            field.Type("555");
            // The new prompt redraws the empty slots already shown and marks the slots that later
            // keys fill.
            field.PromptChar = '*';
            Assert.Equal("(555) ***-****", field.Text);
            field.Type("12");
            Assert.Equal("(555) 12*-****", field.Text);
        }

        [Fact]
        public void ANewCultureSwapsTheLiteralsAndKeepsWhatWasTyped()
        {
            // Culture is set before attaching, so "$999.00" first renders with the en-US currency
            // sign and decimal point; switching to de-DE swaps both while the five typed digits
            // stay in Value.
            var field = new MaskedEdit { Culture = new CultureInfo("en-US") };
            Host.Attach(field, new MaskedEditorFrame { Mask = "$999.00" });
            field.BecomeFirstResponder();
            field.Type("12345");
            Assert.Equal("$123.45", field.Text);
            field.Culture = new CultureInfo("de-DE");
            Assert.Equal("€123,45", field.Text);
            Assert.Equal("12345", field.Value);
        }
    }
}
