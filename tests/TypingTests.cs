/*
 * Drives MaskedEdit through Host with key strings and selections, where '\b' is backspace, so a
 * case can type, erase and retype in one string. The cases cover fixed masks and
 * regular-expression masks with optional groups, alternatives and variable-length slots. They also
 * cover deletes in both directions, paste, values set from code, rejection events and the
 * re-rendering that follows a change of mask. Each case checks Text, and where it matters the
 * caret, Value, rejections or the pasteboard.
 */
using System.Collections.Generic;
using System.ComponentModel;
using UIKit;
using Xunit;

namespace SolmeTix.MaskedEdit.Tests
{
    public class TypingTests
    {
        /// <summary>
        /// '&gt;' and '&lt;' set the case of the letters that follow, so "aBbCD" under
        /// "&lt;LL&gt;LL" gives "abBC" and the surplus D is dropped; a typed literal takes no slot,
        /// so "(12)3" still gives "(123)".
        /// </summary>
        [Theory]
        [InlineData(">AA-00", "ab12", "AB-12")]
        [InlineData("<LL>LL", "aBbCD", "abBC")]
        [InlineData("99#", "1 -", "1 -")]
        [InlineData("aCl", "1 x", "1 x")]
        [InlineData("CCC", "a1b", "ab_")]
        [InlineData("(000)", "(12)3", "(123)")]
        [InlineData(@"\0\A-0", "7", "0A-7")]
        public void TypingIntoAFixedMask(string mask, string keys, string text)
        {
            var field = Host.Field(mask);
            field.Type(keys);
            Assert.Equal(text, field.Text);
        }

        /// <summary>
        /// In these rows surplus keys are dropped ("12345678" stops at four digits in \d{2,4}),
        /// optional groups are entered by their first character or skipped by typing what follows,
        /// and fixed text inside a group is supplied: "+49123" gains its space, and "a1" under
        /// "(ab)?\d" becomes "ab1".
        /// </summary>
        [Theory]
        [InlineData(@"\d{3}-\d{2,4}", "12345678", "123-4567")]
        [InlineData(@"(ab|cd)\d", "cd5", "cd5")]
        [InlineData(@"[A-C]\w\s\d", "Bx 5", "Bx 5")]
        [InlineData(@"<\w\w", "AB", "aB")]
        [InlineData(@"\d+", "12345", "12345")]
        [InlineData(@"\d{2,}", "1234", "1234")]
        [InlineData(@"a?\d", "a1", "a1")]
        [InlineData(@"\d*x", "12x", "12x")]
        [InlineData(@"(ab|cd)?\d", "5", "5")]
        [InlineData(@"(ab|cd)?\d", "cd5", "cd5")]
        [InlineData(@"(ab|cd)?\d", "cd5", "cd5", true)]
        [InlineData(@"(ab|cd)?\d", "ab5\b\b\bcd5", "cd5")]
        [InlineData(@"\d(ab|cd)?\d", "1cd5", "1cd5")]
        [InlineData(@"\d?\d?-\d", "1", "1-_")]
        [InlineData(@"\d?\d?-\d", "12-3", "12-3", true)]
        [InlineData(@"(ab)?\d", "a1", "ab1")]
        [InlineData(@"\d{3}(-\d{2})?", "123-45", "123-45")]
        [InlineData(@"x(ab)?\d", "xab1", "xab1", true)]
        [InlineData(@"(\+\d{2} )?\d{3}", "+49 123", "+49 123")]
        [InlineData(@"(\+\d{2} )?\d{3}", "+49123", "+49 123")]
        [InlineData(@"(\d{2}\.\d{2})?", "1234", "12.34")]
        [InlineData(@"(\d{2,3}-\d)?", "1234", "123-4")]
        [InlineData(@"(\d{2}-\d{2})?x", "12-34x", "12-34x", true)]
        [InlineData(@"(\d{2}-)?\d{3}", "1234", "123", true)]
        [InlineData(@"(\d{2}-)?\d{3}", "12-345", "12-345", true)]
        [InlineData(@"(ab|cd)?-\d", "cd-5", "cd-5")]
        [InlineData(@"\d{2}/\d{2}(/\d{4})?", "12/31/2026\b\b\b\b\b", "12/31")]
        [InlineData(@"(\(\d{3}\) )?\d{3}-\d{4}", "(5551234567", "(555) 123-4567")]
        [InlineData(@"\d{2}(:\d{2})?(:\d{2})?", "12:34:56\b\b\b", "12:34")]
        [InlineData(@"(a\d)?(b\d)?\d", "a1", "a1_")]
        [InlineData(@"(a\d)?(b\d)?\d", "b23", "b23")]
        [InlineData(@"(\d{2}-\d{2})?x", "x\b", "x")]
        [InlineData(@"(\d{2}-\d{2})?x", "12\b\b", "x")]
        [InlineData(@"(\d{2}-)?\d", "12", "12-_")]
        [InlineData(@"(\d{1,3}-)?\d", "1234", "123-4")]
        [InlineData(@"(a\d*|b\d*)?x", "a268x\b", "a26x")]
        [InlineData(@"(a\d{1,3}c|b)\d", "a12c5", "a12c5")]
        public void TypingIntoARegExMask(string mask, string keys, string text, bool hideOptionalPrompt = false)
        {
            // HideOptionalPrompt is set before typing, so rows that pass true expect no prompts
            // for the optional parts left empty.
            var field = Host.Field(mask, MaskType.RegEx);
            field.HideOptionalPrompt = hideOptionalPrompt;
            field.Type(keys);
            Assert.Equal(text, field.Text);
        }

        [Theory]
        [InlineData(@"\(\d{3}\) \d{3}", "555123", "(555) 123")]
        [InlineData(@"\(\d{3}\) \d{3}", "(555) 123", "(555) 123")]
        [InlineData(@"\+\d{2}", "49", "+49")]
        [InlineData(@"(\+\d{2} )?\d{3}", "123", "123")]
        public void TheFirstKeyOrValueSkipsALeadingLiteral(string mask, string keys, string text)
        {
            // Each mask begins with a literal; the keys are typed, then typed again over a full
            // selection, and finally given as the frame's Text at attach, and all three must
            // produce the same text with no rejection.
            var field = Host.Field(mask, MaskType.RegEx);
            int rejections = 0;
            field.MaskInputRejected += (s, e) => rejections++;
            field.Type(keys);
            Assert.Equal(text, field.Text);
            field.Select(0, text.Length);
            field.Type(keys);
            Assert.Equal(text, field.Text);
            Assert.Equal(0, rejections);

            var attached = new MaskedEdit();
            Host.Attach(attached, new MaskedEditorFrame { Text = keys, Mask = mask, MaskType = MaskType.RegEx });
            Assert.Equal(text, attached.Text);
        }

        /// <summary>
        /// Backspace next to a literal whose preceding slot may be empty keeps the literal and
        /// leaves the caret before it, while "12x\b" skips over x, clears the 2 and leaves the
        /// caret at 1.
        /// </summary>
        [Theory]
        [InlineData(@"\d*x", "x\b", "x", 0)]
        [InlineData(@"\d?x", "x\b", "x", 0)]
        [InlineData(@"\d{0,3}x", "x\b", "x", 0)]
        [InlineData(@"\d*-\d", "-\b", "-_", 0)]
        [InlineData(@"\d*x", "12x\b", "1x", 1)]
        [InlineData(@"\d?\d?-\d", "1\b", "-_", 0)]
        public void BackspaceBesideASlotWithMinimumZero(string mask, string keys, string text, int caret)
        {
            var field = Host.Field(mask, MaskType.RegEx);
            field.Type(keys);
            Assert.Equal(text, field.Text);
            Assert.Equal(caret, field.Caret());
        }

        /// <summary>
        /// Forward delete just before an empty zero-minimum slot must not remove the literal after
        /// it: in "\d*x\d*y" with the caret at 1, the text stays "1xy".
        /// </summary>
        [Theory]
        [InlineData(@"x\d*", "x", 0, "x")]
        [InlineData(@"\d*x\d*y", "1x", 1, "1xy")]
        public void ForwardDeleteBeforeAnEmptySlotWithMinimumZero(string mask, string keys, int caret, string text)
        {
            var field = Host.Field(mask, MaskType.RegEx);
            field.Type(keys);
            field.Select(caret, caret);
            field.DeleteForward();
            Assert.Equal(text, field.Text);
        }

        [Fact]
        public void TypingJustAfterASlotWithAHoleAtItsStart()
        {
            // Backspace at 1 leaves a hole in the first slot group; typing at 3, just before '-',
            // must fill the next group rather than shift digits into the hole.
            var field = Host.Field(@"\d{3}-\d{3}", MaskType.RegEx);
            field.Type("123");
            field.Select(1, 1);
            field.Type("\b");
            Assert.Equal("_23-___", field.Text);
            field.Select(3, 3);
            field.Type("4");
            Assert.Equal("_23-4__", field.Text);

            // This case accepts either of two texts, so it checks only that typing after a hole at
            // a slot's start produces one of them.
            var letters = Host.Field(@"[A-Z]{2}\d{4}", MaskType.RegEx);
            letters.Type("AA");
            letters.Select(1, 1);
            letters.Type("\b");
            letters.Select(2, 2);
            letters.Type("A");
            Assert.Contains(letters.Text, new[] { "_A____", "AA____" });
        }

        [Fact]
        public void WithoutAMaskCharactersGoInAsTyped()
        {
            var field = Host.Field(null);
            field.Type("a1 -b");
            Assert.Equal("a1 -b", field.Text);
            Assert.Equal("a1 -b", field.Value);
            field.Select(1, 3);
            field.Cut(null);
            Assert.Equal("1 ", UIPasteboard.General.String);
            Assert.Equal("a-b", field.Value);
        }

        [Fact]
        public void ARejectedKeyRaisesMaskInputRejectedAndLeavesTheText()
        {
            var field = Host.Field("(000) 000-0000");
            var rejected = new List<MaskInputRejectedEventArgs>();
            field.MaskInputRejected += (s, e) => rejected.Add(e);
            // The 'a' meets the first digit slot after "(555) ", at position 6, and is refused
            // with DigitExpected.
            field.Type("555a");
            Assert.Equal("(555) ___-____", field.Text);
            var rejection = Assert.Single(rejected);
            Assert.Equal(MaskedTextResultHint.DigitExpected, rejection.RejectionHint);
            Assert.Equal(6, rejection.Position);

            // Backspace at 2 clears 'b', then 'c' is refused because only "ab" fits after 'a';
            // this gives the second rejection, and Value skips the hole.
            var group = Host.Field(@"(ab|cd)\d", MaskType.RegEx);
            group.MaskInputRejected += (s, e) => rejected.Add(e);
            group.Type("ab5");
            group.Select(2, 2);
            group.Type("\bc");
            Assert.Equal("a_5", group.Text);
            Assert.Equal("a5", group.Value);
            Assert.Equal(2, rejected.Count);

            // The optional part takes two digits or one letter: "23" fills it, x follows as a
            // literal, and 4 has no slot, which is the third rejection.
            var optional = Host.Field(@"\d(\d\d|[a-z])?x", MaskType.RegEx);
            optional.MaskInputRejected += (s, e) => rejected.Add(e);
            optional.Type("1234");
            Assert.Equal("123x", optional.Text);
            Assert.Equal(3, rejected.Count);
        }

        /// <summary>
        /// Position is where the key was tried: the second digit against "0" fails at 1, and the
        /// eighth digit for \d{3}-\d{2,4} fails at 8, after "123-4567".
        /// </summary>
        [Theory]
        [InlineData("#", MaskType.None, "a", MaskedTextResultHint.SignedDigitExpected, 0)]
        [InlineData("L", MaskType.None, "1", MaskedTextResultHint.LetterExpected, 0)]
        [InlineData("A", MaskType.None, "-", MaskedTextResultHint.AlphanumericCharacterExpected, 0)]
        [InlineData("0", MaskType.None, "12", MaskedTextResultHint.UnavailableEditPosition, 1)]
        [InlineData(@"\d{3}-\d{2,4}", MaskType.RegEx, "12345678", MaskedTextResultHint.UnavailableEditPosition, 8)]
        [InlineData(@"(\d\d|[a-z])", MaskType.RegEx, "#", MaskedTextResultHint.AlphanumericCharacterExpected, 0)]
        public void TheRejectionHintNamesWhatTheSlotExpects(string mask, MaskType maskType, string keys, MaskedTextResultHint hint, int position)
        {
            var field = Host.Field(mask, maskType);
            MaskInputRejectedEventArgs rejection = null;
            field.MaskInputRejected += (s, e) => rejection = e;
            field.Type(keys);
            Assert.Equal(hint, rejection.RejectionHint);
            Assert.Equal(position, rejection.Position);
        }

        /// <summary>
        /// With literals but no prompts, the unfilled literals still appear, as in "(555) 1-"; with
        /// prompts but no literals, each of the six empty slots gives '_'.
        /// </summary>
        [Theory]
        [InlineData(MaskFormat.ExcludePromptAndLiterals, "5551")]
        [InlineData(MaskFormat.IncludeLiteralsAndPrompts, "(555) 1__-____")]
        [InlineData(MaskFormat.IncludeLiteralsAndExcludePrompts, "(555) 1-")]
        [InlineData(MaskFormat.ExcludeLiteralsAndIncludePrompts, "5551______")]
        [InlineData(MaskFormat.ExcludePromptAndLiterals, "5551", @"\(\d{3}\) \d{3}", MaskType.RegEx)]
        [InlineData(MaskFormat.ExcludeLiteralsAndIncludePrompts, "5551__", @"\(\d{3}\) \d{3}", MaskType.RegEx)]
        public void TheValueFollowsValueMaskFormat(MaskFormat format, string value, string mask = "(000) 000-0000",
            MaskType maskType = MaskType.None)
        {
            var field = Host.Field(mask, maskType, format);
            field.Type("5551");
            Assert.Equal(value, field.Value);
        }

        [Fact]
        public void DeletingInAFixedMask()
        {
            var field = Host.Field("(000) 000-0000");
            field.Type("5551234567\b\b");
            Assert.Equal("(555) 123-45__", field.Text);
            Assert.Equal("55512345", field.Value);

            // The selection 6..9 covers "123" only; deleting it clears those slots, the digits
            // after '-' stay put, and the caret goes to the start.
            field.Select(6, 9);
            field.DeleteBackward();
            Assert.Equal("(555) ___-45__", field.Text);
            Assert.Equal(6, field.Caret());

            // Forward delete clears the slot after the caret and moves the caret past it, without
            // pulling later digits left.
            field.Select(1, 1);
            field.DeleteForward();
            Assert.Equal("(_55) ___-45__", field.Text);
            Assert.Equal(2, field.Caret());
        }

        [Fact]
        public void BackspaceOverALiteralClearsTheSlotBeforeIt()
        {
            // The caret at 10 sits after '-'; backspace passes that literal, clears the 3 at 8 and
            // leaves the caret there.
            var field = Host.Field("(000) 000-0000");
            field.Type("5551234");
            field.Select(10, 10);
            field.DeleteBackward();
            Assert.Equal("(555) 12_-4___", field.Text);
            Assert.Equal(8, field.Caret());
        }

        [Fact]
        public void PastingGoesThroughTheMaskAndDropsWhatDoesNotFit()
        {
            // The second paste replaces the selection 1..4: 'x' is refused once, 8 and 7 fill the
            // first two slots, the third is cleared, and the other digits keep their places.
            var field = Host.Field("(000) 000-0000");
            int rejections = 0;
            field.MaskInputRejected += (s, e) => rejections++;
            UIPasteboard.General.String = "5551234567";
            field.Paste(null);
            Assert.Equal("(555) 123-4567", field.Text);

            field.Select(1, 4);
            UIPasteboard.General.String = "8x7";
            field.Paste(null);
            Assert.Equal("(87_) 123-4567", field.Text);
            Assert.Equal(1, rejections);
            Assert.Equal("871234567", field.Value);
        }

        [Fact]
        public void SettingValueFromCode()
        {
            var field = Host.Field("(000) 000-0000");
            int changes = 0;
            field.ValueChanged += (s, e) => changes++;
            field.Value = "5551234567";
            Assert.Equal("(555) 123-4567", field.Text);
            Assert.Equal(1, changes);
            // Assigning an unchanged Value raises no ValueChanged.
            field.Value = "5551234567";
            Assert.Equal(1, changes);
        }

        [Fact]
        public void DeletingInARegExMask()
        {
            // \d{2,4} shrinks as digits go: one backspace leaves "456" with no prompt, three more
            // leave the two prompts of its minimum, and the hole from forward delete is skipped in
            // Value.
            var field = Host.Field(@"\d{3}-\d{2,4}", MaskType.RegEx);
            field.Type("1234567\b");
            Assert.Equal("123-456", field.Text);
            field.Type("\b\b\b");
            Assert.Equal("123-__", field.Text);
            field.Select(1, 1);
            field.DeleteForward();
            Assert.Equal("1_3-__", field.Text);
            Assert.Equal("13", field.Value);
        }

        [Fact]
        public void TheValueIsReplayedWhenTheMaskOrItsSettingsChange()
        {
            // Text set on the frame before attaching is the starting value, and every later change
            // of Mask or MaskType runs it through the new mask again.
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame { Text = "5551234567", Mask = "(000) 000-0000" };
            Host.Attach(field, frame);
            Assert.Equal("(555) 123-4567", field.Text);

            frame.Mask = "000-0000000";
            Assert.Equal("555-1234567", field.Text);
            frame.MaskType = MaskType.RegEx;
            frame.Mask = @"\d{3}-\d{7}";
            Assert.Equal("555-1234567", field.Text);
            Assert.Equal("5551234567", frame.Text);

            frame.MaskFormat = MaskFormat.IncludeLiteralsAndPrompts;
            Assert.Equal("555-1234567", field.Value);
            Assert.Equal(field.Value, frame.Text);

            // Nothing of the old mask's variable slots is left to take a key.
            var digits = new MaskedEditorFrame { Mask = @"\d+", MaskType = MaskType.RegEx };
            var letters = new MaskedEdit();
            Host.Attach(letters, digits);
            letters.BecomeFirstResponder();
            // After the mask becomes "[a-c]?", a digit finds no slot that takes it, so the text
            // stays empty.
            digits.Mask = "[a-c]?";
            letters.Type("5");
            Assert.Equal("", letters.Text);
        }
    }
}
