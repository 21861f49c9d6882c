#region 'Using Directives'
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace SolmeTix.MaskedEdit
{
	/// <summary>
	/// Each instance is bound to one control and keeps mutable layout, reflow and replay state for
	/// it. Methods read and write the control's MaskWrapper, MaskedText, Text and selection
	/// directly rather than returning new values.
	/// </summary>
	internal class MaskHelper
	{
		#region 'Fields'

		/// <summary>
		/// The owning control. Mask, MaskType, PromptChar, PasswordChar, the element list, the text
		/// and the selection are all read and written through it.
		/// </summary>
		MaskedEdit maskedEdit;
        /// <summary>
        /// Maps a top-level wrapper index to its element for every RegEx element with
        /// MaximumRepetition above 1 or IsOptional set. It is filled during layout and cleared
        /// before re-parsing. Keys.Min() is the first variable element, and RegExBackspace uses it
        /// as the left bound of a reflow.
        /// </summary>
        Dictionary<int, MaskProperties> quantifiersCollection;
        /// <summary>
        /// Scratch map from element to the MaskData it should receive. A reflow builds it
        /// (FindExactMatch, MatchBackspacedRegex, MatchOptional, UpdateFailedMask), and
        /// UpdateMatchedMaskData commits it and clears it. Each reflow creates a new instance, so
        /// it is null until the first one runs.
        /// </summary>
        Dictionary<MaskProperties, string> updatedProperties;
        /// <summary>
        /// Characters that UpdateGrouping replays when it tries another alternative. It is built
        /// once per UpdateGrouping call from the active alternative plus the typed character, and
        /// reset to empty when that call ends so the next call rebuilds it.
        /// </summary>
        string currentGroupData = string.Empty;
        /// <summary>
        /// When false, GetMaskProperty returns a top-level group element itself instead of
        /// descending into the slot at the caret. Callers set it false around a single lookup and
        /// set it back to true right after.
        /// </summary>
        bool canRetrieveInnerElement = true;
        /// <summary>
        /// True while UpdateGrouping replays data through MatchWithMask. MatchWithMask and
        /// UpdatePreviousAdjacent check it so a replay does not start another UpdateGrouping.
        /// </summary>
        bool isGroupRender;
        /// <summary>
        /// The alternative index UpdateMaskGroup is trying. GetInnerMaskProperty uses it as a
        /// nested group's CurrentGroupMaskIndex when it is not -1, and otherwise falls back to the
        /// parent's index.
        /// </summary>
        int innerGroupIndex = -1;
        /// <summary>
        /// Set only during UpdateMaskGroup's replay. GetMaskProperty then passes it to
        /// GetInnerMaskProperty, so a slot is chosen while the caret is within its maximum length
        /// from its start, not only inside its current span.
        /// </summary>
        bool checkMaximum = false;
        /// <summary>
        /// Set by UpdateLiteral when a typed character equals a non-group literal while password
        /// delay is on. MatchWithMask then reports that character as not consumed.
        /// </summary>
        bool isLiteralChar;
		/// <summary>
		/// The Value that LoadTextBox saved before it cleared the control. OnMaskChanged and
		/// OnMaskTypeChanged assign it back once the new layout exists.
		/// </summary>
		string maskedEditValue;
		#endregion

		#region 'Constructor'
		/// <summary>
		/// updatedProperties is not created here; each reflow allocates its own map.
		/// </summary>
		public MaskHelper(MaskedEdit maskedEdit)
		{
			this.maskedEdit = maskedEdit;
            quantifiersCollection = new Dictionary<int, MaskProperties>();
		}
		#endregion

		#region 'Properties'
        /// <summary>
        /// Number of escaping backslashes the last CreateTextMaskProperties run met. A doubled
        /// backslash counts once, because the second becomes a literal. It is reset to 0 at the
        /// start of each run.
        /// </summary>
        internal int EscSeqCount { get; set; }
		#endregion

		#region 'Methods'

        #region 'Public Internal Methods'

        /// <summary>
        /// Replaces count characters at index with insertText, or only inserts when needRemove is
        /// false. An index at or past the end leaves the text unchanged, so writing past the last
        /// position does nothing. Example: "12_4", index 2, count 1, "3", remove gives "1234".
        /// </summary>
        internal static string RewriteText(string originalText, int index, int count, string insertText, bool needRemove)
        {
            if (index < originalText.Length)
            {
                if (needRemove)
                    originalText = originalText.Remove(index, count);
                originalText = originalText.Insert(index, insertText);
            }
            return originalText;
        }

        /// <summary>
        /// Accepts only the ASCII ranges 0-9, A-Z and a-z, unlike char.IsLetterOrDigit, which also
        /// accepts other Unicode letters and digits.
        /// </summary>
        internal static bool IsASCIIAlphanumeric(char c)
        {
            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                return true;
            return false;
        }

        /// <summary>
        /// In None mode it keeps the elements and refills each prompt slot's MaskData with at least
        /// one PromptChar, up to MinimumRepetition, which discards typed data. In RegEx mode it
        /// re-parses the mask and lays it out again with UpdateMaskWrapper, which sets spans and
        /// MaskData but does not rebuild DisplayText.
        /// </summary>
        internal void ResetMaskProperties()
        {
            if (maskedEdit.MaskType == MaskType.None)
            {
                foreach (MaskProperties mask in maskedEdit.MaskWrapper)
                {
                    if (mask.IsPromptChar == true)
                    {
                        mask.MaskData = maskedEdit.PromptChar.ToString();
                        // Pads to MinimumRepetition; a slot with minimum 0 or 1 keeps the single
                        // prompt set just above.
                        while (mask.MinimumRepetition > mask.MaskData.Length)
                            mask.MaskData = mask.MaskData + maskedEdit.PromptChar;
                    }
                }
            }
            else
            {
                // The quantifier map is keyed by wrapper index, so it must be cleared together
                // with the wrapper before re-parsing, or stale entries would point at old
                // elements.
                maskedEdit.MaskWrapper.Clear();
                quantifiersCollection.Clear();
                GenerateWrapper();
                UpdateMaskWrapper();
            }
        }
        #endregion
        #region 'Create Mask Properties'

        /// <summary>
        /// Parses a None-mode mask into one element per position. Every character except an
        /// unescaped '&lt;', '&gt;' or backslash adds exactly one element, so wrapper index i is
        /// text position i, which GetMaskProperty relies on in None mode. Prompt slots get a
        /// one-character pattern, and literals keep their character or the current culture's
        /// symbol. A backslash makes the next mask character a literal.
        /// </summary>
        internal void CreateTextMaskProperties()
        {
            // Forced case for following letter slots: null means none, true upper, false lower.
            // '<' and '>' set it, and only the default literal branch resets it, so it carries
            // across culture symbols and other slots.
            bool? isUpper = null;
            // Set by an unescaped backslash and cleared by whichever character comes next, so it
            // affects only one mask character.
            bool isEscapeChar = false;
            EscSeqCount = 0;
            // A null mask leaves the wrapper as it is, so LoadTextBox's Clear leaves it empty.
            if (maskedEdit.Mask == null) return;

            foreach (char maskChar in maskedEdit.Mask)
            {
                MaskProperties maskProperties = new MaskProperties();
                switch (maskChar)
                {
                    case '#': //Allow digit, space, plus or minus sign. Not Allowed: period, comma, parentheses: optional
                        // An escaped '#' becomes a literal '#' that the user cannot overwrite.
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsOptional = true;
                            maskProperties.IsDigitWithSign = true;
                            // One character that is whitespace, a digit, '+' or '-'.
                            maskProperties.RegularExpression = "[\\s\\d+-]";
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;

                        break;

                    case '$':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        // The unescaped '$' shows the culture's currency symbol. OnCultureChanged
                        // later swaps it in both MaskData and the pattern.
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() : maskedEdit.Culture.NumberFormat.CurrencySymbol;
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case ',':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            maskedEdit.Culture.NumberFormat.NumberGroupSeparator;
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '.':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            maskedEdit.Culture.NumberFormat.NumberDecimalSeparator;
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '/':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            DateTime.Now.ToString("%/", maskedEdit.Culture.DateTimeFormat);
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '0': // Allow digit only. Not Allowed: space, plus or minus sign, period, comma, parentheses : required
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            // Any Unicode decimal digit, since .NET's \d is not limited to ASCII.
                            maskProperties.RegularExpression = @"\d";
                            maskProperties.IsDigit = true;
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '9': // Allow digit & space, Not Allowed: plus or minus sign, period, comma, parentheses : optional
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsOptional = true;
                            maskProperties.IsDigit = true;
                            // Whitespace or a digit, so a space can fill the optional slot.
                            maskProperties.RegularExpression = @"[\s\d]";
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case ':':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            DateTime.Now.ToString("%:", maskedEdit.Culture.DateTimeFormat);
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '<':
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            // Lowercase is forced for the letter slots that follow, and no element
                            // is added, so positions stay one-to-one.
                            isUpper = false;
                        }
                        break;

                    case '>':
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            isUpper = true;
                        }
                        break;

                    case 'A': // Allow alphabet or digit : required
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsUpperCase = isUpper;
                            maskProperties.IsAlphaNumeric = true;
                            // .NET's \w also accepts underscore and Unicode letters, digits and
                            // connector punctuation.
                            maskProperties.RegularExpression = @"\w";
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case 'C': // Allow alphabet or space : optional
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsOptional = true;
                            maskProperties.IsAlphaNumeric = true;
                            maskProperties.IsUpperCase = isUpper;
                            // Whitespace or any Unicode letter category, but not digits, although
                            // the slot is flagged alphanumeric.
                            maskProperties.RegularExpression = @"[\s\p{Ll}\p{Lu}\p{Lt}\p{Lm}\p{Lo}]";
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case 'L':  // Letter : required
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsUpperCase = isUpper;
                            maskProperties.IsAlphabet = true;
                            // The pattern follows the forced case. MatchInput converts the typed
                            // character to that case before testing, so with '>' a typed 'a'
                            // becomes 'A' and passes [A-Z].
                            maskProperties.RegularExpression = isUpper == true ? "[A-Z]" : (isUpper == false ? "[a-z]" : "[a-zA-Z]");
                        }

                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '\\':
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            // Counts the escape. The backslash itself adds no element, so the next
                            // character's element keeps the one-to-one position mapping.
                            EscSeqCount += +1;
                            isEscapeChar = true;
                        }
                        break;

                    case 'a': // Allow space, alphabet or digit : optional
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsOptional = true;
                            maskProperties.IsAlphaNumeric = true;
                            maskProperties.IsUpperCase = isUpper;
                            maskProperties.RegularExpression = @"[\s\w]";
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case 'l':  // Letter : optional
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskProperties.IsEscapeChar = true;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsOptional = true;
                            maskProperties.IsUpperCase = isUpper;
                            maskProperties.IsAlphabet = true;
                            maskProperties.RegularExpression = isUpper == true ? "[A-Z]" : (isUpper == false ? "[a-z]" : "[a-zA-Z]");
                        }

                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    // Any other character, including letters outside the code set, is a fixed
                    // literal matched by its own character.
                    default: // It's a literal and can't be modified.
                        maskProperties.IsLiteral = true;
                        maskProperties.RegularExpression = maskChar.ToString();
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        // Reset isUpper.
                        isUpper = null;
                        isEscapeChar = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true when the text has been edited and some required prompt slot holds fewer
        /// characters than MinimumRepetition or more than MaximumRepetition. Empty text and the
        /// untouched template both give false. Example: a required slot with minimum 3 and data
        /// "12_" trims to "12", length 2, so the result is true.
        /// </summary>
        internal bool ValidateText()
        {
            // HasError is cleared first. This method reports its finding only through the return
            // value.
            maskedEdit.HasError = false;
            string maskString = maskedEdit.MaskedText;
            ObservableCollection<MaskProperties> maskWrapper = maskedEdit.MaskWrapper;
            if (!string.IsNullOrEmpty(maskString) && !maskString.Equals(maskedEdit.DisplayText))
            {
                foreach (MaskProperties property in maskWrapper)
                {
                    if (property.IsPromptChar == true)
                    {
                        // Only trailing prompts are trimmed, so "1_3" still counts as three
                        // characters.
                        string maskData = property.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
                        if (!property.IsOptional)
                        {
                            if (maskData.Length < property.MinimumRepetition ||
                                maskData.Length > property.MaximumRepetition)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Handles one backspace in RegEx mode and returns the caret to keep, or -1 when nothing
        /// can be removed. A literal goes to BackSpaceLiteral. Otherwise the slot's character at
        /// the caret is removed, refilled to its minimum, and may be re-fitted across later
        /// variable elements. The slot is then spliced back into the text, later spans shift, and a
        /// now-empty optional group is cut out. BackSpace calls it once per position, from the
        /// right.
        /// </summary>
        internal int RegExBackspace(int caretIndex, bool isSkipLiteral)
        {
            // isRegExRemove changes the lookup: the caret must lie within the span, and fullness
            // trims prompts on both sides. isSkipLiteral is passed twice, so a literal is replaced
            // by the previous prompt element only for a single-character backspace.
            MaskProperties property = GetMaskProperty(caretIndex, isSkipLiteral, isSkipLiteral, true, true);
            if (property == null) return -1;
            // A caret past the element's end is treated as its last position.
            if (caretIndex > property.EndIndex) caretIndex = property.EndIndex;
            string data = property.MaskData;
            if (property.IsLiteral == true)
            {
                BackSpaceLiteral(property, data, caretIndex);
                if (maskedEdit.MaskedText.Length == 0) { return 0; }
                maskedEdit.SetSelection(caretIndex);
                return caretIndex;
            }
            // The text without this element's slice. The new slice is inserted back at StartIndex,
            // so later text keeps its place relative to the slice.
            string generatedMaskValue = maskedEdit.MaskedText.Remove(property.StartIndex, property.MaskData.Length);
            int charIndex = caretIndex - property.StartIndex;
            // The caret is past the slot's data, for example in an empty optional slot, so there
            // is nothing to delete.
            if (data.Length <= charIndex) { return -1; }

            string deletedMask = data.Remove(charIndex, 1);
            // Required slots, or any slot when optional prompts are shown, are refilled with
            // prompts up to MinimumRepetition. Their width then never drops below the minimum; for
            // example, minimum 3 with data "12_" gives "1__" after deleting '2'. An emptied slot
            // with minimum 0 keeps one prompt only inside a group; elsewhere the layout gives it no
            // width.
            if (!(maskedEdit.HideOptionalPrompt && maskedEdit.MaskType == MaskType.RegEx && property.IsOptional))
            {
                while (deletedMask.Length < property.MinimumRepetition) deletedMask = deletedMask.Insert(charIndex, maskedEdit.PromptChar.ToString());
                if (!deletedMask.EndsWith(maskedEdit.PromptChar.ToString()) && deletedMask.Length == 0 && property.IsGrouping)
                    deletedMask += maskedEdit.PromptChar;
            }
            // Re-fit only when variable elements exist, the text without trailing prompts is
            // longer than the sum of all minimums (some characters were typed beyond the required
            // ones), and this element is at or after the first variable element. The new slot data
            // and shifted spans are written first, because MatchBackspacedRegex reads MaskData and
            // spans.
            if (quantifiersCollection.Count > 0 && maskedEdit.MaskedText.TrimEnd(new char[] { maskedEdit.PromptChar }).Length > WrapperCount() &&
                maskedEdit.MaskWrapper.IndexOf(property) >= quantifiersCollection.Keys.Min())
            {
                // Example: "123" becoming "13" gives a difference of -1, and every later element
                // moves one index left.
                int difference = deletedMask.Length - property.MaskData.Length;
                property.EndIndex += difference;
                // An emptied element still spans its own start index; EndIndex never drops below
                // StartIndex.
                if (property.StartIndex > property.EndIndex) property.EndIndex = property.StartIndex;
                UpdateAdjacentMaskPeoprtyIndex(difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                property.MaskData = deletedMask;
                // Collects the typed characters, without prompts, from the first variable element
                // through the last element.
                string regExData = GenerateRegexData(maskedEdit.MaskWrapper.Count - 1, quantifiersCollection.Keys.Min());
                if (!string.IsNullOrEmpty(regExData))
                {
                    if (MatchBackspacedRegex(maskedEdit.MaskWrapper.Count - 1, quantifiersCollection.Keys.Min(), regExData))
                    {
                        // MatchBackspacedRegex has already written MaskData, MaskedText and the
                        // selection, so the splice below must not run again.
                        return caretIndex;
                    }
                }
            }
            // In password mode the slice shows PasswordChar for typed characters and keeps
            // prompts, while MaskData keeps the real characters.
            string originalText = generatedMaskValue.Insert(property.StartIndex, maskedEdit.PasswordChar != char.MinValue ?
                GetPasswordData(property, deletedMask) : deletedMask);
            // The shift equals the change in slot length. Example: "123" becoming "13" gives -1,
            // and an optional slot "5" emptied to "" gives -1.
            int textDiff = maskedEdit.HideOptionalPrompt && string.IsNullOrEmpty(deletedMask)
                           && property.IsOptional && maskedEdit.MaskType == MaskType.RegEx
                               ? -property.MaskData.Length
                               : deletedMask.Length - property.MaskData.Length;
            property.MaskData = deletedMask;
            if (textDiff != 0)
            {
                property.EndIndex += textDiff;
                if (property.StartIndex > property.EndIndex) property.EndIndex = property.StartIndex;
                // For a slot inside a group, the top-level group's EndIndex moves too, and so do
                // the spans of the later slots in the active alternative, after this slot's
                // position in it. The group lookup turns off descent into slots so that it returns
                // the group itself.
                if (property.IsGrouping)
                {
                    var parentGroup = property;
                    canRetrieveInnerElement = false;
                    property = GetMaskProperty(caretIndex, true, false, false, true);
                    canRetrieveInnerElement = true;
                    property.EndIndex += textDiff;
                    UpdateIndexForInnerGroup(property.GroupCollection[property.CurrentGroupMaskIndex],
                        property.GroupCollection[property.CurrentGroupMaskIndex].GroupCollection.IndexOf(parentGroup) + 1, textDiff);
                    if (property.StartIndex > property.EndIndex) property.EndIndex = property.StartIndex;
                }
                int index = maskedEdit.MaskWrapper.IndexOf(property);
                // The later top-level elements shift after the group or element that owns the
                // slot.
                UpdateAdjacentMaskPeoprtyIndex(textDiff, index + 1);
            }

            // After the removal, the group at the moved caret is looked up again to see whether
            // its active alternative still holds typed data.
            if (property.IsGrouping && caretIndex + textDiff >= 0)
            {
                canRetrieveInnerElement = false;
                MaskProperties innerProperty = GetMaskProperty(caretIndex + textDiff, true, false, false, true);
                canRetrieveInnerElement = true;
                // When the caret sits at the optional group's start, its literals are ignored, so
                // a group that now shows only literals counts as empty.
                string generatedData = GetDataFromCurrentMask(innerProperty.GroupCollection[innerProperty.CurrentGroupMaskIndex],
                    innerProperty.IsOptional && caretIndex == innerProperty.StartIndex, true);
                string currentData = maskedEdit.MaskedText;
                // If an optional group's active alternative now holds no data, the whole group
                // slice is removed from the text. Once the caret is back at the group's start, the
                // literals the group shows count as no data, as for a backspace over a literal.
                if (innerProperty.IsOptional && generatedData.Length == 0)
                {
                    RemoveOptionalData(innerProperty, currentData);
                    maskedEdit.SetSelection(caretIndex);
                    return caretIndex;
                }
            }

            // Common path: the spliced text replaces MaskedText and the caret stays where the
            // removed character was.
            maskedEdit.MaskedText = originalText;
            maskedEdit.SetSelection(caretIndex);
            return caretIndex;
        }

        /// <summary>
        /// Handles the Delete key in RegEx mode. The character at the caret is removed. Inside the
        /// slot's minimum, a prompt takes its place, so the characters after it keep their
        /// positions. Later elements shift, and caretEnd moves by the same amount, so a caller's
        /// selection end stays on the same character. When no element is found it returns -1, and
        /// also sets caretEnd to -1 if a range was selected.
        /// </summary>
        internal int RegExDelete(int caretIndex, ref int caretEnd)
        {
            MaskProperties property = GetMaskProperty(caretIndex, true, false, true, true);
            if (property == null)
            {
                if (caretIndex != caretEnd)
                    caretEnd = -1;
                return -1;
            }
            if (property.IsLiteral == true)
            {
                // A literal is not removed: the text is shown again and the caret moves to the
                // literal's start.
                maskedEdit.Text = maskedEdit.MaskedText;
                maskedEdit.SetSelection(property.StartIndex);
                return property.StartIndex;
            }
            // A caret before the slot, for example on a passed-over literal, deletes the slot's
            // first character.
            if (caretIndex < property.StartIndex) caretIndex = property.StartIndex;
            string data = property.MaskData;
            string generatedMaskValue = maskedEdit.MaskedText.Remove(property.StartIndex, property.MaskData.Length);
            int charIndex = caretIndex - property.StartIndex;
            // An empty slot with minimum 0 has nothing to delete, as in RegExBackspace.
            if (data.Length <= charIndex) return -1;
            string deletedMask = data.Remove(charIndex, 1);
            int charCount = 0;
            string deletedData = string.Empty;
            int position = 0;
            // Rebuilds the slot with a prompt at the deleted position while that position is below
            // MinimumRepetition. Example: data "123", minimum 3, delete at index 1: deletedMask
            // "13" becomes "1_3".
            while (charCount < deletedMask.Length)
            {
                if (position == charIndex && charIndex < property.MinimumRepetition)
                {
                    deletedData += maskedEdit.PromptChar;
                }
                else
                {
                    deletedData += deletedMask[charCount];
                    charCount++;
                }
                position++;
            }
            deletedMask = deletedData;
            // A slot left without any prompt and not at its maximum gets a trailing prompt to show
            // it can still grow. Example: minimum 2, maximum 4, "1234" with the last character
            // deleted becomes "123_".
            if (!deletedMask.Contains(maskedEdit.PromptChar.ToString(), StringComparison.CurrentCulture) &&
                 property.MaximumRepetition != deletedMask.Length)
                deletedMask += maskedEdit.PromptChar;

            // Pads at the end up to the minimum. Example: "12" with minimum 2, delete at index 1,
            // gives "1" and then "1_".
            while (deletedMask.Length < property.MinimumRepetition)
                deletedMask += maskedEdit.PromptChar;
            string originalText = generatedMaskValue.Insert(property.StartIndex, deletedMask);
            int textDiff = deletedMask.Length - property.MaskData.Length;
            property.EndIndex += textDiff;
            property.MaskData = deletedMask;
            // caretEnd is a text index past this slot's change, so it moves with the shift.
            caretEnd = caretEnd + textDiff;
            int index = maskedEdit.MaskWrapper.IndexOf(property);
            UpdateAdjacentMaskPeoprtyIndex(textDiff, index + 1);
            maskedEdit.MaskedText = originalText;
            maskedEdit.SetSelection(caretIndex);
            // If the caret position now shows a prompt, the caret moves forward: to the next
            // prompt element's start when a literal gap lies between, otherwise one place right.
            // If a real character slid into the position, caretIndex - 1 is returned instead.
            if (deletedMask.Length > charIndex && deletedMask[charIndex] == maskedEdit.PromptChar)
            {
                if (caretIndex < maskedEdit.MaskedText.Length - 1)
                {
                    MaskProperties nextPorperty = GetMaskProperty(caretIndex + 1, true, false);
                    if (nextPorperty != null && caretIndex + 1 < nextPorperty.StartIndex)
                    {
                        maskedEdit.SetSelection(nextPorperty.StartIndex);
                        caretIndex = nextPorperty.StartIndex - 1;
                    }
                    else
                        maskedEdit.SetSelection(caretIndex + 1);
                    return caretIndex;
                }
                maskedEdit.SetSelection(caretIndex);
                return caretIndex;
            }
            return caretIndex - 1;
        }

        /// <summary>
        /// Backspace in None mode. Each position is one element, so a prompt slot is reset to a
        /// single PromptChar in both MaskData and MaskedText. It returns the slot's start, which
        /// equals its position. A literal is left in place and its start is returned, so
        /// BackSpace's loop keeps walking left.
        /// </summary>
        internal int TextBackspace(int caretIndex, bool isSkipLiteral)
        {
            MaskProperties property = GetMaskProperty(caretIndex, isSkipLiteral, isSkipLiteral, true);
            if (property == null) return -1;
            if (property.IsLiteral == true)
            {
                // Showing MaskedText again restores the literal on screen without changing any
                // data.
                maskedEdit.Text = maskedEdit.MaskedText;
                return property.StartIndex;
            }
            property.MaskData = maskedEdit.PromptChar.ToString();
            maskedEdit.MaskedText = RewriteText(maskedEdit.MaskedText, property.StartIndex, 1, maskedEdit.PromptChar.ToString(), true);
            return property.StartIndex;
        }

        /// <summary>
        /// Delete in None mode. It resets the slot at the caret to a prompt, then moves the caret
        /// to the next prompt element. When the next prompt element is found it returns that
        /// element's start minus one; otherwise it returns the position after the slot. A literal
        /// at the caret only re-renders and places the caret on it.
        /// </summary>
        internal int TextDelete(int caretIndex)
        {
            MaskProperties property = GetMaskProperty(caretIndex, true);
            if (property == null) return -1;
            if (property.IsLiteral == true)
            {
                maskedEdit.Text = maskedEdit.MaskedText;
                maskedEdit.SetSelection(property.StartIndex);
                return property.StartIndex;
            }
            property.MaskData = maskedEdit.PromptChar.ToString();
            maskedEdit.MaskedText = RewriteText(maskedEdit.MaskedText, property.StartIndex, 1, maskedEdit.PromptChar.ToString(), true);
            if (property.EndIndex < maskedEdit.MaskedText.Length - 1)
            {
                // Looks ahead with literal skipping but without moving the caret, so the selection
                // is set only here.
                MaskProperties nextPorperty = GetMaskProperty(property.EndIndex + 1, true, false);
                if (nextPorperty != null)
                {
                    maskedEdit.SetSelection(nextPorperty.StartIndex);
                    return nextPorperty.StartIndex - 1;
                }
                caretIndex = property.EndIndex + 1;
                maskedEdit.SetSelection(property.EndIndex + 1);
                return caretIndex;
            }
            maskedEdit.SetSelection(property.StartIndex);
            return property.StartIndex;
        }

        /// <summary>
        /// Removes positions endIndex down to startIndex + 1, one at a time. With a mask, each step
        /// hands the position to the mode's backspace routine, and the value it returns replaces
        /// the loop variable before the decrement; a -1 ends the loop. Without a mask, characters
        /// are removed from MaskedText, and in password mode also from OriginalPasswordValue. The
        /// caret ends one past the final loop value.
        /// </summary>
        internal void BackSpace(int endIndex, int startIndex)
        {
            if (!string.IsNullOrEmpty(maskedEdit.Mask))
            {
                int i = endIndex;
                for (; i > startIndex; i--)
                {
                    // Literal skipping applies only to a one-character backspace. For a range,
                    // literals are visited in place and stay, since each routine leaves literals
                    // untouched.
                    if (maskedEdit.MaskType == MaskType.None)
                        i = TextBackspace(i, endIndex - startIndex == 1);
                    else if (maskedEdit.MaskType == MaskType.RegEx)
                        i = RegExBackspace(i, endIndex - startIndex == 1);
                }
                maskedEdit.IsRendered = false;
                // The caret is set only when i + 1 lies within the text, which also excludes the
                // -1 that ends the loop early.
                if (maskedEdit.Text.Length >= i + 1 && i + 1 >= 0)
                    maskedEdit.SetSelection(i + 1);
            }
            else
            {
                int i = endIndex;
                for (; i > startIndex; i--)
                {
                    if (maskedEdit.PasswordChar != char.MinValue && string.IsNullOrEmpty(maskedEdit.Mask))
                    {
                        // OriginalPasswordValue holds the real characters and must shrink in step
                        // with MaskedText, which holds only PasswordChar.
                        if (i < maskedEdit.OriginalPasswordValue.Length)
                        {
                            maskedEdit.OriginalPasswordValue = maskedEdit.OriginalPasswordValue.Remove(i, 1);
                            if (maskedEdit.EnablePasswordDelay)
                            {
                                int selection = maskedEdit.SelectionStart;
                                // The delayed-reveal position is kept inside the text; after
                                // deleting the last character, SelectionStart can point past it.
                                if (selection >= maskedEdit.MaskedText.Length)
                                    selection = maskedEdit.MaskedText.Length - 1;
                                maskedEdit.CharPosition = selection;
                            }
                        }
                    }
                    // A position past the end of the text is skipped, so an over-long range cannot
                    // throw.
                    if (maskedEdit.MaskedText.Length > i)
                        maskedEdit.MaskedText = maskedEdit.MaskedText.Remove(i, 1);

                }
                if (maskedEdit.MaskedText.Length >= i + 1 && i + 1 >= 0)
                    maskedEdit.SetSelection(i + 1);
            }
        }

        /// <summary>
        /// Pushes the value derived from the text in the format chosen by ValueMaskFormat. In
        /// password mode, formats that would expose MaskedText read the real characters from
        /// MaskData instead, through GenerateTextForPassword or GetValueString, while MaskedText
        /// holds only PasswordChar.
        /// </summary>
        internal void SetValueFromText()
        {
            string value = string.Empty;
            // In password mode MaskedText holds PasswordChar, so the real characters are read
            // from MaskData.
            string text = maskedEdit.PasswordChar == char.MinValue ? maskedEdit.MaskedText : GenerateTextForPassword(false);

            // Without a mask the value is the raw text, or the real characters in password mode.
            if (string.IsNullOrEmpty(maskedEdit.Mask))
            {
                if (maskedEdit.PasswordChar == char.MinValue)
                    maskedEdit.UpdateValue(maskedEdit.MaskedText, false);
                else
                    maskedEdit.UpdateValue(maskedEdit.OriginalPasswordValue, false);
            }
            else
            {
                // IncludeLiteralsAndPrompts passes the full text, or in password mode the text
                // rebuilt from MaskData.
                if (maskedEdit.ValueMaskFormat == MaskFormat.IncludeLiteralsAndPrompts)
                {
                    maskedEdit.UpdateValue(text, false);
                    return;
                }
                else if (maskedEdit.ValueMaskFormat == MaskFormat.IncludeLiteralsAndExcludePrompts)
                {
                    maskedEdit.UpdateValue(maskedEdit.PasswordChar == char.MinValue ? maskedEdit.MaskedText.Replace(maskedEdit.PromptChar.ToString(), string.Empty) : GetValueString(), false);
                    return;
                }
                else if (maskedEdit.ValueMaskFormat == MaskFormat.ExcludeLiteralsAndIncludePrompts)
                {
                    // In None mode the value is built from prompt slots' MaskData, which holds the
                    // real characters even in password mode, so literals drop out naturally.
                    if (maskedEdit.MaskType == MaskType.None)
                    {
                        foreach (MaskProperties property in maskedEdit.MaskWrapper)
                        {
                            if (property.IsPromptChar == true)
                                value += property.MaskData;
                        }
                    }
                    else
                    {
                        // In RegEx mode each literal character is removed from the whole text.
                        value = RemoveLiteralCharacters(text);
                    }
                }
                else
                {
                    if (maskedEdit.MaskType == MaskType.None)
                    {
                        foreach (MaskProperties property in maskedEdit.MaskWrapper)
                        {
                            if (property.IsPromptChar == true)
                                value += property.MaskData.Replace(maskedEdit.PromptChar.ToString(), string.Empty);
                        }
                    }
                    else
                    {
                        // Prompts are removed first, then literals, leaving only the typed
                        // characters.
                        value = RemoveLiteralCharacters(text.Replace(maskedEdit.PromptChar.ToString(), 
                            string.Empty, StringComparison.OrdinalIgnoreCase));
                    }
                }
                maskedEdit.UpdateValue(value, false);
            }
        }

        /// <summary>
        /// Moves the caret off a literal onto the next prompt element's start and returns the
        /// resulting selection. The lookup result is discarded; only its caret side effect is
        /// wanted.
        /// </summary>
        internal int MoveToPrompt(int startIndex)
        {
            GetMaskProperty(startIndex, true, false, true, false);
            return maskedEdit.SelectionStart;
        }

        /// <summary>
        /// On the empty template, a first character that isn't the literal at the caret starts at
        /// the next prompt slot, unless an empty optional slot or group before that literal can
        /// take it; a group takes it if the first element of one of its alternatives does.
        /// </summary>
        internal void SkipLiteralOnTemplate(char firstChar)
        {
            int caret = maskedEdit.SelectionStart;
            // Applies only while the text still equals the template and the typed character is not
            // the literal at the caret; after any typing, MatchWithMask handles literals itself.
            if (maskedEdit.MaskedText == maskedEdit.DisplayText && caret < maskedEdit.DisplayText.Length &&
                firstChar != maskedEdit.DisplayText[caret] && !maskedEdit.MaskWrapper.Any(slot => slot.IsOptional && slot.StartIndex == caret &&
                (slot.IsPromptChar == true ? new[] { slot } : slot.GroupCollection.Select(alternative => alternative.GroupCollection[0]))
                .Any(first => IsMatch(firstChar.ToString(), first.RegularExpression))))
                MoveToPrompt(caret);
        }

        /// <summary>
        /// With isRemove, Text shows only typed content. That is each element's data without
        /// trailing prompts, or, in password mode, MaskedText with every prompt removed. Trailing
        /// whitespace is trimmed. Without isRemove, Text shows MaskedText with prompts and the
        /// selection is kept. In both cases an untouched template then empties MaskedText, so an
        /// unedited control holds no text.
        /// </summary>
        internal void ModifyPromptOnFocus(bool isRemove)
        {
            maskedEdit.IsRendered = true;
            if (isRemove)
            {
                string data = string.Empty;
                if (maskedEdit.PasswordChar == char.MinValue)
                {
                    foreach (MaskProperties property in maskedEdit.MaskWrapper)
                    {
                        // Trailing prompts are trimmed per element, so inner prompts such as the
                        // gap in "1_3" stay visible.
                        data += property.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
                    }
                }
                else
                {
                    string text = maskedEdit.MaskedText;
                    for (int i = 0; i < text.Length; i++)
                    {
                        char textchar = text[i];
                        // Trimming one character at a time removes every prompt wherever it is,
                        // not only trailing ones.
                        data += textchar.ToString().TrimEnd(new char[] { maskedEdit.PromptChar });
                    }
                }
                maskedEdit.Text = data.TrimEnd();
            }
            else
            {
                int selection = maskedEdit.SelectionStart;
                maskedEdit.Text = maskedEdit.MaskedText;
                maskedEdit.IsValueUpdate = true;
                maskedEdit.SetSelection(selection);
            }
            if (maskedEdit.MaskedText == maskedEdit.DisplayText)
                maskedEdit.MaskedText = string.Empty;
            maskedEdit.IsRendered = false;
        }

        #endregion
        #region 'Raise Events'

        /// <summary>
        /// Rebuilds the layout for the new mask type and then assigns back a value that LoadTextBox
        /// saved, clearing the flag so it is restored once.
        /// </summary>
        internal void OnMaskTypeChanged()
        {
            if (maskedEdit == null) return;
            LoadTextBox();
            if (maskedEdit.IsValueSetBeforeMask)
            {
                maskedEdit.Value = maskedEditValue;
                maskedEdit.IsValueSetBeforeMask = false;
            }
        }

        /// <summary>
        /// Acts only when a mask is set, some text exists and the control is not focused. Prompts
        /// are hidden or shown according to HidePromptOnLeave.
        /// </summary>
        internal void OnHidePromptOnLeave()
        {
            if (maskedEdit == null || string.IsNullOrEmpty(maskedEdit.Mask)
                || string.IsNullOrEmpty(maskedEdit.MaskedText) || maskedEdit.IsFocused)
                return;

            if (maskedEdit.HidePromptOnLeave)
                ModifyPromptOnFocus(true);
            else
                ModifyPromptOnFocus(false);
        }

        /// <summary>
        /// Same steps as OnMaskTypeChanged: rebuild the layout, then assign back the value saved
        /// before the rebuild.
        /// </summary>
        internal void OnMaskChanged()
        {
            if (maskedEdit == null) { return; }
            LoadTextBox();
            if (maskedEdit.IsValueSetBeforeMask)
            {
                maskedEdit.Value = maskedEditValue;
                maskedEdit.IsValueSetBeforeMask = false;
            }
        }

        /// <summary>
        /// Applies a new PasswordChar, or removes it when it is char.MinValue. Switching between
        /// two password characters swaps them in the text. Switching on from none hides every typed
        /// character. Switching off rebuilds the text from the real characters.
        /// </summary>
        internal void OnPasswordCharChanged(char prevPassword)
        {
            if (maskedEdit.PasswordChar != char.MinValue)
            {
                // Typed characters are shown as PasswordChar and untyped ones as PromptChar; if
                // both were the same character, they could not be told apart in the text.
                if (maskedEdit.PromptChar == maskedEdit.PasswordChar)
                {
                    throw new ArgumentException("Password and prompt character cannot be same.");
                }
                else
                {
                    string data = maskedEdit.MaskedText;
                    // On an unmasked control turned into password mode for the first time, the
                    // current Text becomes the real value and the reveal position is its last
                    // character.
                    if (prevPassword == char.MinValue && string.IsNullOrEmpty(maskedEdit.Mask))
                    {
                        data = maskedEdit.Text;
                        maskedEdit.OriginalPasswordValue = data;
                        maskedEdit.CharPosition = data.Length - 1;
                    }
                    maskedEdit.IsRendered = true;
                    int selection = maskedEdit.SelectionStart;
                    if (!string.IsNullOrEmpty(data))
                    {
                        // From no password, the masked text is built from MaskData, with
                        // PasswordChar for typed characters and prompts kept.
                        data = prevPassword != char.MinValue ? data.Replace(prevPassword, maskedEdit.PasswordChar) : GenerateTextForPassword(true);
                    }
                    maskedEdit.MaskedText = data;
                    maskedEdit.SetSelection(selection);
                    maskedEdit.IsRendered = false;
                }
            }
            else
            {
                int selection = maskedEdit.SelectionStart;
                maskedEdit.IsRendered = true;
                // Turning password mode off rebuilds the text from MaskData, or from
                // OriginalPasswordValue without a mask.
                maskedEdit.MaskedText = GenerateTextForPassword(false);
                if (string.IsNullOrEmpty(maskedEdit.Mask))
                    maskedEdit.Text = maskedEdit.MaskedText;
                maskedEdit.SetSelection(selection);
                maskedEdit.IsRendered = false;
            }
        }

        /// <summary>
        /// Replaces the previous prompt character with the new one in MaskedText, in DisplayText
        /// and in every element, recursing into groups. It then recomputes Value and re-applies the
        /// hide-on-leave state. A typed character equal to the previous prompt is replaced as well,
        /// since only the character is compared.
        /// </summary>
        internal void OnPromptCharChanged(char prevValue)
        {
            if (maskedEdit.PromptChar == maskedEdit.PasswordChar)
            {
                throw new ArgumentException("Password and prompt character cannot be same.");
            }
            // Without a mask, no prompts are shown, so there is nothing to replace.
            if (string.IsNullOrEmpty(maskedEdit.Mask)) return;
            string data = maskedEdit.MaskedText;
            maskedEdit.IsRendered = true;
            int selection = maskedEdit.SelectionStart;
            if (maskedEdit != null && !string.IsNullOrEmpty(data))
            {
                data = data.Replace(prevValue, maskedEdit.PromptChar);
            }
            maskedEdit.DisplayText = maskedEdit.DisplayText.Replace(prevValue, maskedEdit.PromptChar);
            maskedEdit.MaskedText = data;
            maskedEdit.SetSelection(selection);
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                UpdatePromptChar(property, prevValue);
            }
            maskedEdit.IsRendered = false;
            SetValueFromText();
            OnHidePromptOnLeave();
        }

        /// <summary>
        /// Swaps culture-dependent literals from the previous culture to the current one in each
        /// unescaped literal's MaskData and pattern. It then rebuilds DisplayText and recomposes
        /// MaskedText from the top-level elements. In each chain only the first symbol found is
        /// replaced, in the order currency, decimal, group, date separator, time separator.
        /// Example: decimal "." to "," turns a "." literal into ",". Escaped literals keep their
        /// character.
        /// </summary>
        internal void OnCultureChanged(CultureInfo previousCulture)
        {
            if (string.IsNullOrEmpty(maskedEdit.Mask)) return;
            string currency = previousCulture.NumberFormat.CurrencySymbol;
            string decimalSeperator = previousCulture.NumberFormat.NumberDecimalSeparator;
            string groupicon = previousCulture.NumberFormat.NumberGroupSeparator;
            string date = DateTime.Now.ToString("%/", previousCulture.DateTimeFormat);
            string time = DateTime.Now.ToString("%:", previousCulture.DateTimeFormat);
            int selection = maskedEdit.SelectionStart;
            string data = string.Empty;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                // Escaped literals were written as their own character, not as a culture symbol,
                // so they are left alone.
                if (property.IsLiteral == true && !property.IsEscapeChar)
                {
                    if (property.MaskData.Contains(currency))
                    {
                        property.MaskData = property.MaskData.Replace(currency, maskedEdit.Culture.NumberFormat.CurrencySymbol);
                    }
                    else if (property.MaskData.Contains(decimalSeperator))
                    {
                        property.MaskData = property.MaskData.Replace(decimalSeperator, maskedEdit.Culture.NumberFormat.NumberDecimalSeparator);
                    }
                    else if (property.MaskData.Contains(groupicon))
                    {
                        property.MaskData = property.MaskData.Replace(groupicon, maskedEdit.Culture.NumberFormat.NumberGroupSeparator);
                    }
                    else if (property.MaskData.Contains(date))
                    {
                        property.MaskData = property.MaskData.Replace(date, DateTime.Now.ToString("%/", maskedEdit.Culture.DateTimeFormat));
                    }
                    else if (property.MaskData.Contains(time))
                    {
                        property.MaskData = property.MaskData.Replace(time, DateTime.Now.ToString("%:", maskedEdit.Culture.DateTimeFormat));
                    }
                    if (property.RegularExpression.Contains(currency))
                    {
                        property.RegularExpression = property.RegularExpression.Replace(currency,
                            maskedEdit.Culture.NumberFormat.CurrencySymbol);
                    }
                    else if (property.RegularExpression.Contains(decimalSeperator))
                    {
                        property.RegularExpression = property.RegularExpression.Replace(decimalSeperator,
                            maskedEdit.Culture.NumberFormat.NumberDecimalSeparator);
                    }
                    else if (property.RegularExpression.Contains(groupicon))
                    {
                        property.RegularExpression = property.RegularExpression.Replace(groupicon,
                            maskedEdit.Culture.NumberFormat.NumberGroupSeparator);
                    }
                    else if (property.RegularExpression.Contains(date))
                    {
                        property.RegularExpression = property.RegularExpression.Replace(date, DateTime.Now.ToString("%/",
                            maskedEdit.Culture.DateTimeFormat));
                    }
                    else if (property.RegularExpression.Contains(time))
                    {
                        property.RegularExpression = property.RegularExpression.Replace(time,
                            DateTime.Now.ToString("%:", maskedEdit.Culture.DateTimeFormat));
                    }
                }
                // MaskedText is rebuilt by joining every top-level element's data, including
                // elements that were not swapped.
                data += property.MaskData;
            }
            maskedEdit.IsRendered = true;
            // DisplayText is rebuilt from the swapped literals before MaskedText is replaced.
            RegenerateDisplayText();
            maskedEdit.MaskedText = data;
            maskedEdit.SetSelection(selection);
            maskedEdit.IsRendered = false;
            SetValueFromText();
            OnHidePromptOnLeave();
        }

        /// <summary>
        /// RegEx masks map text positions to elements through their spans; None masks map them by
        /// index.
        /// </summary>
        internal string OnCutCopy(int startIndex, int endIndex)
        {
            if (maskedEdit.MaskType != MaskType.None)
                return OnRegExCutCopy(startIndex, endIndex);
            return OnTextCutCopy(startIndex, endIndex);
        }
        #endregion
        #region 'Match In Put'

        /// <summary>
        /// Handles one character typed at the caret, or replayed by SetTextFromValue or
        /// UpdateGrouping, and returns whether it was consumed. Without a mask it inserts at the
        /// caret. Otherwise it finds the element at the caret, handles a literal by accepting it or
        /// redirecting the character to a neighbouring slot, and tries MatchInput. On failure it
        /// falls back to UpdateGrouping for a group alternation, or to a re-fit through
        /// FindExactMatch when a variable element could take it.
        /// </summary>
        internal bool MatchWithMask(char typedChar, bool matchLiteral, bool isKeyPress = false)
        {
            if (string.IsNullOrEmpty(maskedEdit.Mask) || maskedEdit.MaskWrapper.Count == 0)
            {
                maskedEdit.IsRendered = true;
                int selection = maskedEdit.SelectionStart;
                // Inserts only when the caret is within the text. The caret still advances by one
                // afterwards.
                if (maskedEdit.MaskedText.Length >= selection)
                {
                    if (maskedEdit.PasswordChar != char.MinValue)
                    {
                        maskedEdit.CharPosition = selection;
                        // OriginalPasswordValue holds the real characters and MaskedText holds
                        // PasswordChar, so both must receive the insertion at the same index.
                        maskedEdit.OriginalPasswordValue = maskedEdit.OriginalPasswordValue.Insert(selection, typedChar.ToString());
                        maskedEdit.MaskedText = maskedEdit.MaskedText.Insert(selection, maskedEdit.PasswordChar.ToString());
                    }
                    else
                        maskedEdit.MaskedText = maskedEdit.MaskedText.Insert(selection, typedChar.ToString());
                }
                maskedEdit.SetSelection(selection + 1);
                maskedEdit.IsRendered = false;
                return true;
            }
            int caretIndex = maskedEdit.SelectionStart;
            // When literals are not accepted, a caret on a literal jumps to the next prompt
            // element. The caret is not moved here, and typedChar lets empty optional elements be
            // passed over toward one that takes it.
            MaskProperties property = GetMaskProperty(caretIndex, !matchLiteral, false, false, false, typedChar);
            if (property == null)
            {
                // Nothing at the caret: if some variable element could still take a character, or
                // a group lies before the caret, everything is re-fitted from the last element
                // leftward.
                if ((quantifiersCollection.Count > 0 && CanUpdateQunatifier(caretIndex)) || HasPrevElementGroup(caretIndex))
                {
                    return FindExactMatch(caretIndex, typedChar, maskedEdit.MaskWrapper.Count - 1);
                }
                else if (property == null)
                {
                    maskedEdit.SetSelection(caretIndex);
                    return false;
                }
            }
            if (property.IsLiteral == true)
            {
                // Typed keys may not overwrite a literal unless literals are being matched.
                if (!matchLiteral) return false;
                // The test is against the literal's pattern text, so its culture symbol or escaped
                // character counts as a match.
                if (property.RegularExpression.Contains(typedChar.ToString()))
                {
                    if (maskedEdit.MaskType == MaskType.None)
                    {
                        maskedEdit.SetSelection(caretIndex + 1);
                        // A matching literal in None mode only advances the caret. It counts as
                        // consumed for a replayed value, but not for a key press.
                        return !isKeyPress;
                    }
                    UpdateLiteral(caretIndex, property, typedChar);
                    // After UpdateLiteral, a literal that password delay has to show reports
                    // false.
                    return !isLiteralChar || !maskedEdit.EnablePasswordDelay;
                }
                else if (maskedEdit.MaskType == MaskType.None)
                {
                    // In None mode a non-matching literal is replaced by the next prompt element,
                    // without moving the caret, and the character is tried there.
                    property = GetMaskProperty(caretIndex, true, false, false);
                    if (property == null)
                    {
                        if ((quantifiersCollection.Count > 0 && CanUpdateQunatifier(caretIndex)) || HasPrevElementGroup(caretIndex))
                        {
                            return FindExactMatch(caretIndex, typedChar, maskedEdit.MaskWrapper.Count - 1);
                        }
                        else if (property == null)
                        {
                            maskedEdit.SetSelection(caretIndex);
                            return false;
                        }
                    }
                }
                else if (maskedEdit.MaskType == MaskType.RegEx && !string.IsNullOrEmpty(property.MaskData))
                {
                    // A RegEx literal outside a group redirects the character. It goes to the
                    // element just before the literal when that element still has room and is not
                    // a group. Otherwise a re-fit is tried, and then the first non-literal element
                    // after the literal. If nothing can take the character, the caret stays and
                    // false is returned.
                    if (!property.IsGrouping)
                    {
                        MaskProperties tempProperty = null;
                        bool isPreviousGrouping = false;
                        int literalIndex = maskedEdit.MaskWrapper.IndexOf(property);
                        if (literalIndex - 1 >= 0)
                        {
                            tempProperty = maskedEdit.MaskWrapper[literalIndex - 1];
                            if (maskedEdit.MaskWrapper[literalIndex - 1].IsGrouping)
                            {
                                tempProperty = maskedEdit.MaskWrapper[literalIndex - 1];
                                isPreviousGrouping = true;
                            }
                        }
                        // Example: with \d{1,3}-\d, the caret on "-" and "12" already typed, the
                        // previous element holds 2 of 3 characters, so the character joins it.
                        if (tempProperty != null && tempProperty.MaskData.Length < tempProperty.MaximumRepetition && !isPreviousGrouping)
                        {
                            property = tempProperty;
                        }
                        else
                        {
                            //try exact match
                            if ((tempProperty != null && !tempProperty.MaskData.Contains(maskedEdit.PromptChar.ToString()) &&
                                quantifiersCollection.Count > 0 && CanUpdateQunatifier(caretIndex)) || HasPrevElementGroup(caretIndex))
                            {
                                // The re-fit covers the elements up to and including the element
                                // before the literal.
                                bool isExactMatched = FindExactMatch(caretIndex, typedChar, maskedEdit.MaskWrapper.IndexOf(tempProperty));
                                if (isExactMatched) return true;
                            }
                            if (literalIndex > 0 && literalIndex + 1 <= maskedEdit.MaskWrapper.Count - 1)
                            {
                                //Find upto exact prompt
                                for (int i = literalIndex + 1; i <= maskedEdit.MaskWrapper.Count - 1; i++)
                                {
                                    if (maskedEdit.MaskWrapper[i].IsLiteral == true)
                                    {
                                        //if last element is literal then reset
                                        if (i == maskedEdit.MaskWrapper.Count - 1 && !maskedEdit.MaskWrapper[i - 2].IsGrouping)
                                            tempProperty = null;
                                    }
                                    else
                                    {
                                        //Not a literal then assign this property
                                        if (maskedEdit.MaskWrapper[i].IsLiteral != true)
                                        {
                                            tempProperty = maskedEdit.MaskWrapper[i];
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (literalIndex > 0 && literalIndex == (maskedEdit.MaskWrapper.Count - 1))
                            {
                                if (maskedEdit.MaskWrapper[literalIndex].IsLiteral == true && !maskedEdit.MaskWrapper[literalIndex - 1].IsGrouping)
                                {
                                    tempProperty = null;
                                }
                            }
                            // The chosen element is used only while it is not over its maximum;
                            // otherwise the character is refused.
                            if (tempProperty != null && tempProperty.MaskData.Length <= tempProperty.MaximumRepetition)
                            {
                                property = tempProperty;
                            }
                            else
                            {
                                tempProperty = null;
                            }
                        }
                        if (tempProperty == null)
                        {
                            maskedEdit.SetSelection(caretIndex);
                            return false;
                        }
                    }
                    else if (!property.IsAlternation && caretIndex < maskedEdit.MaskedText.Length &&
                        maskedEdit.MaskedText[caretIndex].ToString() == property.RegularExpression.TrimStart('\\'))
                    {
                        // A literal that a group shows redirects the character to the slot before
                        // it if that slot is not full, or else passes it on to the next position,
                        // as a literal outside a group does.
                        ObservableCollection<MaskProperties> slots = maskedEdit.MaskWrapper.Where(element => element.GroupCollection.Count > 0)
                            .Select(group => group.GroupCollection[group.CurrentGroupMaskIndex].GroupCollection).FirstOrDefault(alternative => alternative.Contains(property));
                        // -1 when the literal is the first element of the active alternative, or
                        // belongs to no group's active alternative.
                        int slotIndex = slots != null ? slots.IndexOf(property) - 1 : -1;
                        if (slotIndex >= 0 && slots[slotIndex].MaskData.Length < slots[slotIndex].MaximumRepetition)
                        {
                            property = slots[slotIndex];
                            // Marking the slot as grouped makes MatchRegExInput also move the
                            // parent group's span when the slot grows.
                            property.IsGrouping = true;
                        }
                        else
                        {
                            maskedEdit.SetSelection(caretIndex + 1);
                            // The character is offered to the next position by recursion. If that
                            // fails, the caret is put back and false is returned.
                            if (MatchWithMask(typedChar, matchLiteral, isKeyPress)) return true;
                            maskedEdit.SetSelection(caretIndex);
                            return false;
                        }
                    }
                }
            }
            // A caret before the element, left there by skipping, is moved to the element's start.
            if (caretIndex < property.StartIndex)
                caretIndex = property.StartIndex;
            if (maskedEdit.EnablePasswordDelay)
                maskedEdit.CharPosition = caretIndex;
            bool isMatched = MatchInput(typedChar, property, caretIndex);
            // If a group alternation slot rejects the character, the other alternatives are tried
            // through UpdateGrouping, except while a replay is already running.
            if (!isMatched && property.IsGrouping && !isGroupRender && property.IsAlternation)
            {
                canRetrieveInnerElement = false;
                MaskProperties tempProperty = GetMaskProperty(caretIndex, true, false);
                canRetrieveInnerElement = true;
                return tempProperty != null && UpdateGrouping(tempProperty, caretIndex, typedChar);
            }
            else if (!isMatched && quantifiersCollection.Count > 0 && CanUpdateQunatifier(caretIndex) && !property.IsGrouping)
            {
                // Looks for the first optional element spanning the caret that takes the
                // character, or any optional group there.
                int index = MatchWithPrevOptionalMask(typedChar, caretIndex);
                // An optional group that can't take the character passes it to the next optional
                // element at the caret, so (a\d)?(b\d)?\d opens its second group with a b.
                while (index >= 0 && maskedEdit.MaskWrapper[index].GroupCollection.Count > 0)
                {
                    if (FindExactMatch(caretIndex, typedChar, index)) return true;
                    index = MatchWithPrevOptionalMask(typedChar, caretIndex, index + 1);
                    if (index < 0) return false;
                }
                // Re-fits up to that optional element, or up to the caret's element when none was
                // found.
                return FindExactMatch(caretIndex, typedChar, index >= 0 ? index : maskedEdit.MaskWrapper.IndexOf(property));
            }
            return isMatched;
        }

        /// <summary>
        /// Rebuilds the text by replaying Value one character at a time. Literals are accepted, so
        /// formatted values such as "12/34" fit, and a leading literal is skipped as for a typed
        /// first key. Characters that do not match are dropped.
        /// </summary>
        internal void SetTextFromValue()
        {
            string value = maskedEdit.Value != null ? maskedEdit.Value.ToString() : string.Empty;
            int selection = 0;
            // Without a mask in password mode, the hidden text is reset before the replay, since
            // MatchWithMask inserts into OriginalPasswordValue at the caret.
            if (string.IsNullOrEmpty(maskedEdit.Mask) && maskedEdit.PasswordChar != char.MinValue)
            {
                maskedEdit.OriginalPasswordValue = string.Empty;
                maskedEdit.MaskedText = string.Empty;
                maskedEdit.CharPosition = 0;
            }
            for (int i = 0; i < value.Length; i++)
            {
                // Each character starts where the previous one left the caret. A dropped character
                // leaves the caret in place, so the next one lands there.
                maskedEdit.SetSelection(selection);
                if (i == 0)
                    SkipLiteralOnTemplate(value[0]);
                MatchWithMask(value[i], true);
                selection = maskedEdit.SelectionStart;
            }
        }

        #endregion
        #region 'Generate Values'

        /// <summary>
        /// Rebuilds everything from Mask. A non-empty Value is saved for the change handlers to
        /// restore, all text and Value are cleared, the mask is parsed and the template is laid
        /// out. MaskedText stays empty; only DisplayText shows the template. Without a mask, all
        /// texts are cleared.
        /// </summary>
        internal void LoadTextBox()
        {
            if (maskedEdit.Mask != null)
            {
                maskedEdit.MaskWrapper.Clear();
                quantifiersCollection.Clear();
                if (maskedEdit.Value != null && !string.IsNullOrEmpty(maskedEdit.Value.ToString()))
                {
                    maskedEdit.IsValueSetBeforeMask = true;
                    maskedEditValue = maskedEdit.Value;
                }
                // DisplayText and MaskedText are emptied before parsing, because layout only
                // appends to MaskData and the template is built fresh.
                maskedEdit.DisplayText = string.Empty;
                maskedEdit.MaskedText = string.Empty;
                maskedEdit.Value = string.Empty;
                // Parsing must come first; GenerateDisplayText walks the new wrapper to assign
                // spans and prompt data.
                GenerateWrapper();
                maskedEdit.DisplayText = GenerateDisplayText();
            }
            else
            {
                maskedEdit.DisplayText = string.Empty;
                maskedEdit.MaskedText = string.Empty;
                maskedEdit.OriginalPasswordValue = string.Empty;
            }
        }
        #endregion
        #region 'GetMaskProperty'
        /// <summary>
        /// Finds the element at caretIndex. In None mode this is the wrapper entry with the same
        /// index. In RegEx mode it is the first element whose span holds the caret, or one that can
        /// still grow. An element can still grow when it has MaximumRepetition above 1, is not
        /// full, and the caret is at most one past its end. Optional empty elements are passed over
        /// toward the element that can take typedChar. With isSkipLiteral a literal is replaced by
        /// the next prompt element, or the previous one with findPrevMask, and the caret may move
        /// there. It returns null when the caret lies past every element. A prompt left at the start
        /// of an element's data counts toward its length, as MatchRegExInput counts it.
        /// </summary>
        internal MaskProperties GetMaskProperty(int caretIndex, bool isSkipLiteral, bool findPrevMask = false,
            bool isMoveCursor = true, bool isRegExRemove = false, char typedChar = '\0')
        {
            MaskProperties property = null;
            bool isStopOptional = false;
            bool isLiteralHavingOptional = false;
            // In None mode the element is found by index alone; a caret past the last element
            // gives null.
            if (maskedEdit.MaskType == MaskType.None && caretIndex < maskedEdit.MaskWrapper.Count)
            {
                property = maskedEdit.MaskWrapper[caretIndex];
            }
            else if (maskedEdit.MaskType == MaskType.RegEx)
            {
                // Linear scan from the first element; the first element that qualifies wins, so
                // earlier elements take precedence at a shared index.
                for (int i = 0; i < maskedEdit.MaskWrapper.Count; i++)
                {
                    MaskProperties element = maskedEdit.MaskWrapper[i];
                    MaskProperties nextElement = null;
                    if (i < maskedEdit.MaskWrapper.Count - 1)
                    {
                        nextElement = maskedEdit.MaskWrapper[i + 1];
                    }
                    if (caretIndex >= element.StartIndex && caretIndex <= element.EndIndex)
                    {
                        if ((isRegExRemove ? caretIndex <= element.EndIndex : caretIndex <= element.EndIndex))
                        {
                            // When removing, literals are treated like slots here, so an empty
                            // optional literal can be passed over too.
                            bool isLiteralElement = !isRegExRemove && element.IsLiteral == true;

                            // An empty optional element at the caret is passed over when removing,
                            // or when the typed character fits the next element's pattern.
                            if (!isLiteralElement && element.IsOptional && string.IsNullOrEmpty(element.MaskData) && nextElement != null)
                            {
                                if (isRegExRemove || IsMatch(typedChar.ToString(), nextElement.RegularExpression))
                                {
                                    if (element.IsOptional && string.IsNullOrEmpty(element.MaskData) && !element.IsGrouping)
                                    {
                                        // Skips every following empty optional element. If they
                                        // are all empty up to the end, the current element is kept
                                        // instead.
                                        MaskProperties nonOptionalMask = MoveToNonOptionalMask(nextElement);
                                        if (nonOptionalMask.IsOptional && string.IsNullOrEmpty(nonOptionalMask.MaskData))
                                        {
                                            property = element;
                                            break;
                                        }
                                        // The element found this way is returned even if it is a
                                        // literal, since the flag stops the literal skip below.
                                        isLiteralHavingOptional = true;
                                        property = nonOptionalMask;
                                        break;
                                    }
                                    else
                                    {
                                        // While typing, FindNonOptionalMask walks past optional
                                        // elements that take no width. While removing, it does so
                                        // only when this element ends where the next starts;
                                        // otherwise the element itself is used.
                                        property = !isRegExRemove || (nextElement != null && (nextElement == null || element.EndIndex == nextElement.StartIndex)) ?
                                            FindNonOptionalMask(element, ref isStopOptional) : element;
                                    }
                                    break;
                                }
                            }
                            // An element that can still grow is chosen while the caret is at most
                            // one past its end. Example: \d{1,3} spanning 0..1 with "12": caret 2
                            // is one past its end and 2 < 3, so it takes the character.
                            if (caretIndex >= element.StartIndex && element.MaximumRepetition > 1 &&
                                (isRegExRemove ? element.MaskData.Trim(maskedEdit.PromptChar).Length <= element.MaximumRepetition :
                                element.MaskData.TrimEnd(maskedEdit.PromptChar).Length < element.MaximumRepetition) &&
                                (isRegExRemove ? caretIndex <= element.EndIndex : caretIndex <= element.EndIndex + 1))
                                property = element;
                            else
                                property = !isRegExRemove || (nextElement != null && (nextElement == null || element.EndIndex == nextElement.StartIndex)) ?
                                    FindNonOptionalMask(element, ref isStopOptional) : element;
                            break;
                        }
                    }
                    // Also catches a caret just past an element's end, which the span test above
                    // misses.
                    if (caretIndex >= element.StartIndex && element.MaximumRepetition > 1 &&
                        (isRegExRemove ? element.MaskData.Trim(maskedEdit.PromptChar).Length <= element.MaximumRepetition :
                        element.MaskData.TrimEnd(maskedEdit.PromptChar).Length < element.MaximumRepetition) &&
                        (isRegExRemove ? caretIndex <= element.EndIndex : caretIndex <= element.EndIndex + 1))
                    {
                        property = element;
                        break;
                    }
                }
            }
            // A group is resolved to the slot at the caret when it is required, when removing, or
            // when FindNonOptionalMask stopped on it. An optional group reached otherwise yields
            // null, which lets MatchWithMask fall back to re-fitting.
            if (property != null && property.GroupCollection.Count > 0 && canRetrieveInnerElement)
            {
                if (!property.IsOptional || isRegExRemove || isStopOptional)
                {
                    property = GetInnerMaskProperty(property, caretIndex, property.CurrentGroupMaskIndex, checkMaximum);
                    // When no slot of the active alternative spans the caret, the first non-group
                    // element spanning the next index is returned instead.
                    if (property == null && maskedEdit.MaskWrapper.IndexOf(property) != maskedEdit.MaskWrapper.Count - 1)
                        return FindNextMask(caretIndex + 1);
                }
                else
                    property = null;
            }
            // A required literal is replaced by the nearest prompt element after it, or before it
            // with findPrevMask. An optional literal is kept.
            if (property != null && property.IsLiteral == true && isSkipLiteral && !property.IsOptional && !isLiteralHavingOptional)
            {
                int propertyIndex = maskedEdit.MaskWrapper.IndexOf(property);
                if (propertyIndex >= 0)
                {
                    if (findPrevMask)
                    {
                        property = GetPrevPromtMask(propertyIndex);
                    }
                    else
                    {
                        MaskProperties temp = GetNextPromtMask(propertyIndex);
                        // GetNextPromtMask returns the literal itself when no prompt element
                        // follows it; that means there is nothing to type into.
                        if (temp == property) { return null; }
                        property = temp;
                    }
                    // A group reached by skipping is resolved to the slot at its end index.
                    if (property.GroupCollection.Count > 0)
                        property = GetInnerMaskProperty(property, property.EndIndex, property.CurrentGroupMaskIndex, checkMaximum);
                    // The caret is moved only when skipping forward to a different element,
                    // isMoveCursor is set and the target start lies within Text.
                    if (propertyIndex != maskedEdit.MaskWrapper.IndexOf(property) &&
                        property.StartIndex >= 0 && property.StartIndex < maskedEdit.Text.Length && !findPrevMask && isMoveCursor)
                        maskedEdit.SetSelection(property.StartIndex);
                }
            }
            return property;
        }
        #endregion
        #region 'Cursor'
        /// <summary>
        /// On focus, places the caret after the last typed character unless the current selection
        /// is already before it. The untouched template keeps its selection. RegEx counts the
        /// characters before the first prompt: "12__" gives caret 2. None mode uses the last
        /// position that differs from DisplayText. Without a mask, it uses the last character that
        /// is neither a prompt nor a space.
        /// </summary>
        internal void UpdateCursorPositionOnFocus()
        {
            if (maskedEdit.Text != null && maskedEdit.Text.Length > 0)
            {
                int lastIndex = -1;
                if (!string.IsNullOrEmpty(maskedEdit.Mask))
                {
                    if (maskedEdit.MaskType == MaskType.RegEx)
                    {
                        foreach (char c in maskedEdit.Text)
                        {
                            if (c == maskedEdit.PromptChar) break;
                            lastIndex++;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < maskedEdit.Text.Length; i++)
                        {
                            if (maskedEdit.Text[i] != maskedEdit.DisplayText[i])
                            {
                                // LastIndexOf finds the last occurrence of that character anywhere
                                // in Text, which may lie after position i.
                                lastIndex = maskedEdit.Text.LastIndexOf(maskedEdit.Text[i]);
                            }
                        }
                    }
                }
                else
                {
                    foreach (char c in maskedEdit.Text)
                    {
                        if (c != maskedEdit.PromptChar && c != ' ')
                            lastIndex = maskedEdit.Text.LastIndexOf(c);
                    }
                }
                int caretIndex = lastIndex + 1;
                if (maskedEdit.Text == maskedEdit.DisplayText || caretIndex <= -1)
                {
                    maskedEdit.SetSelection(maskedEdit.SelectionStart);
                    return;
                }
                int selection = maskedEdit.SelectionStart;
                if (selection < caretIndex)
                {
                    maskedEdit.SetSelection(selection);
                    return;
                }
                maskedEdit.SetSelection(caretIndex);
            }
        }
        #endregion
        #region 'Static Methods'

        /// <summary>
        /// Regex.IsMatch searches anywhere in the input, so for a one-character input this asks
        /// whether that character matches. Any exception, such as an invalid pattern, counts as no
        /// match.
        /// </summary>
        private static bool IsMatch(string input, string pattern)
        {
            try
            {
                return Regex.IsMatch(input, pattern);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Strings of length 0 or 1 are returned unchanged.
        /// </summary>
        private static string ReverseData(string dataToReverse)
        {
            if (dataToReverse.Length > 1)
            {
                char[] charArray = dataToReverse.ToCharArray();
                Array.Reverse(charArray);
                dataToReverse = new string(charArray);
            }
            return dataToReverse;
        }

        /// <summary>
        /// True when the data meets the minimum (or the minimum is 0) and is still below the
        /// maximum. Example: minimum 1, maximum 3: "12" is true, while "123" is false because the
        /// element is full.
        /// </summary>
        private static bool CheckIsMatchedMinimum(string data, MaskProperties property)
        {
            return (property.MinimumRepetition == 0 || data.Length >= property.MinimumRepetition) && data.Length < property.MaximumRepetition;
        }

        /// <summary>
        /// Shifts a top-level group and the spans of every slot in each of its alternatives by the
        /// same amount, going two levels down.
        /// </summary>
        private static void UpdateAdjacentIndexForGrouping(MaskProperties groupProperties, int difference)
        {
            groupProperties.StartIndex += difference;
            groupProperties.EndIndex += difference;
            foreach (MaskProperties property in groupProperties.GroupCollection)
            {
                for (int i = 0; i < property.GroupCollection.Count; i++)
                {
                    property.GroupCollection[i].StartIndex += difference;
                    property.GroupCollection[i].EndIndex += difference;
                }
            }
        }

        /// <summary>
        /// Shifts the spans of the slots in one alternative, from fromIndex to its end.
        /// </summary>
        private static void UpdateIndexForInnerGroup(MaskProperties innerGroup, int fromIndex, int difference)
        {
            for (int index = fromIndex; index < innerGroup.GroupCollection.Count; index++)
            {
                innerGroup.GroupCollection[index].StartIndex += difference;
                innerGroup.GroupCollection[index].EndIndex += difference;
            }
        }

        /// <summary>
        /// Returns the first nested group in the alternative whose span holds the caret, or null.
        /// </summary>
        private static MaskProperties FindInnerGroup(MaskProperties properties, int caretIndex)
        {
            MaskProperties groupProperty = null;
            foreach (MaskProperties property in properties.GroupCollection)
            {
                if (property.IsGrouping && property.GroupCollection.Count > 0)
                {
                    if (caretIndex >= property.StartIndex && caretIndex <= property.EndIndex)
                    {
                        return property;
                    }
                }
            }
            return groupProperty;
        }

        /// <summary>
        /// The element takes the first MaximumRepetition characters of the remaining data, and the
        /// rest is left in remainingData. Example: maximum 2 with "abc" tries "ab" and leaves "c".
        /// MatchContent may then overwrite remainingData with a split of its own. A match is
        /// recorded in passedGroupProperty.
        /// </summary>
        private static bool MatchDataWithGroupElement(MaskProperties property, ref string remainingData, Dictionary<MaskProperties,
            string> passedGroupProperty)
        {
            string generatedData = remainingData;
            if (generatedData.Length > property.MaximumRepetition)
            {
                remainingData = generatedData.Substring(property.MaximumRepetition, generatedData.Length - property.MaximumRepetition);
                generatedData = generatedData.Substring(0, property.MaximumRepetition);
            }
            else if (generatedData.Length <= property.MaximumRepetition)
            {
                remainingData = string.Empty;
            }
            bool isMatched = MatchContent(property, ref generatedData, ref remainingData);
            if (isMatched)
            {
                passedGroupProperty.Add(property, generatedData);
            }
            return isMatched;
        }

        /// <summary>
        /// Matches from the end of dataToMatch backwards. The longest suffix made of matching
        /// characters stays in the element. Characters before it go back to remainingData for
        /// earlier elements. For example, with the pattern \d and data "a12", "12" stays and "a" is
        /// returned. The whole match fails if that suffix is below the element's minimum. A literal
        /// matches its own character as the template shows it, without its escaping backslash.
        /// </summary>
        private static bool MatchContent(MaskProperties property, ref string dataToMatch, ref string remainingData)
        {
            bool isMatched = false;
            string unmatchedData = new string(dataToMatch.ToCharArray());
            dataToMatch = ReverseData(dataToMatch);
            foreach (char c in dataToMatch)
            {
                if (property.IsLiteral == true ? c.ToString() == property.RegularExpression.TrimStart('\\') :
                    IsMatch(c.ToString(), property.RegularExpression))
                {
                    isMatched = true;
                }
                else
                {
                    if (isMatched)
                    {
                        // An equal character earlier in the reversed data would have failed the
                        // same test, so IndexOf gives the current position.
                        int foundIndex = dataToMatch.IndexOf(c, 0);
                        remainingData = dataToMatch.Substring(0, foundIndex);
                        if (CheckIsMatchedMinimum(remainingData, property))
                        {
                            unmatchedData = ReverseData(remainingData);
                            remainingData = ReverseData(dataToMatch.Substring(foundIndex));
                            break;
                        }
                    }
                    // A mismatch before any match, or a matching suffix below the minimum, fails
                    // the whole element.
                    isMatched = false;
                    break;
                }
            }
            // When all characters match, the data is returned in its original order from the copy
            // taken before reversing.
            dataToMatch = unmatchedData;
            return isMatched;
        }

        #endregion
        #region 'Internal Methods'

        /// <summary>
        /// A literal is looked for as the template shows it, without its escaping backslash.
        /// </summary>
        private string RemoveLiteralCharacters(string typedString)
        {
            // Each literal's characters are removed wherever they occur in the string.
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                if (property.IsLiteral == true)
                {
                    string literal = property.RegularExpression?.TrimStart(new char[] { '\\' });
                    if (!string.IsNullOrEmpty(literal) && typedString.Contains(literal, StringComparison.OrdinalIgnoreCase))
                        typedString = typedString.Replace(literal, string.Empty, StringComparison.OrdinalIgnoreCase);
                }
            }
            return typedString;
        }

        /// <summary>
        /// Offers a character to a neighbour when the caret sits on an element's boundary. At the
        /// element's start it goes to the previous element. Just past its end it goes to the next
        /// one. For a slot inside a group, the top-level group is used, so its neighbours are the
        /// wrapper elements around the group.
        /// </summary>
        private bool MatchAdjacentMaskWrapper(char typedChar, MaskProperties property, int caretIndex)
        {
            if (property.IsGrouping)
            {
                canRetrieveInnerElement = false;
                property = GetMaskProperty(caretIndex, true);
                canRetrieveInnerElement = true;
                if (property == null) return false;
            }
            int maskIndex = maskedEdit.MaskWrapper.IndexOf(property);
            if (caretIndex == property.StartIndex && maskIndex > 0)
            {
                return UpdatePreviousAdjacent(maskIndex, typedChar, caretIndex, property);
            }
            else
            {
                if (caretIndex == property.EndIndex + 1 && maskIndex + 1 < maskedEdit.MaskWrapper.Count)
                {
                    return UpdateNextAdjacent(maskIndex, typedChar, caretIndex);
                }
            }
            return false;
        }

        /// <summary>
        /// Walks forward over optional elements that end where the next element starts, which take
        /// no width, and returns the first required element. It stops early, setting
        /// canUpdateOptional, at an optional element followed by a gap or at the last element.
        /// </summary>
        private MaskProperties FindNonOptionalMask(MaskProperties currentMask, ref bool canUpdateOptional)
        {
            while (currentMask.IsOptional)
            {
                int index = maskedEdit.MaskWrapper.IndexOf(currentMask);
                if (index < maskedEdit.MaskWrapper.Count - 1)
                {
                    if (currentMask.EndIndex != maskedEdit.MaskWrapper[index + 1].StartIndex)
                    {
                        canUpdateOptional = true;
                        return currentMask;
                    }
                }
                else if (index == maskedEdit.MaskWrapper.Count - 1)
                {
                    canUpdateOptional = true;
                    return currentMask;
                }
                else
                {
                    break;
                }
                currentMask = maskedEdit.MaskWrapper[index + 1];
            }
            return currentMask;
        }

        /// <summary>
        /// Re-fits typed data so the character can enter. Starting at endIndex and walking left,
        /// each element is offered its current data joined with the data passed on. It keeps at
        /// most MaximumRepetition characters, and MatchContent keeps the matching suffix. The rest
        /// goes to the element on the left. A failed element is reset, and the walk restarts one
        /// element further left. On success the new data is committed and the caret is placed after
        /// the typed character.
        /// </summary>
        private bool FindExactMatch(int caretIndex, char typedChar, int endIndex)
        {
            string remainingData = typedChar.ToString();
            bool isMatched = false;
            int startIndex = endIndex;
            int oldSelection = maskedEdit.SelectionStart;
            updatedProperties = new Dictionary<MaskProperties, string>();
            bool isAnyCharMatched = false;
            // Decides whether the passed-on data goes before an element's own data instead of
            // after it, depending on whether an optional element before endIndex starts at the
            // caret.
            bool canUpdateFirst = CanUpdateFirst(caretIndex, endIndex);
            maskedEdit.IsRendered = true;
            while (endIndex >= 0)
            {
                for (int i = endIndex; i >= 0; i--)
                {
                    MaskProperties property = maskedEdit.MaskWrapper[i];

                    // Groups hand the data to MatchGroup, which sets endIndex to -1 once it places
                    // everything.
                    if (property.GroupCollection.Count > 0 && (property.IsGrouping || property.IsAlternation))
                    {
                        isMatched = MatchGroup(property, typedChar, caretIndex, isAnyCharMatched, startIndex, ref remainingData, ref endIndex);
                        if (!isMatched)
                        {
                            // The data of the elements after the group goes back into remainingData,
                            // so what they were given is reset, as after a failed slot.
                            UpdateFailedMask(property);
                            endIndex--;
                        }
                        else
                        {
                            if (isMatched && string.IsNullOrEmpty(remainingData))
                                break;
                        }
                    }
                    else
                    {
                        string temp = canUpdateFirst ? remainingData + RemovePrompt(property) : RemovePrompt(property) + remainingData;
                        // Example: maximum 3 with temp "1234" leaves "1" for the elements on the
                        // left and keeps "234" here. Temp "123" fits whole and leaves nothing.
                        if (temp.Length > property.MaximumRepetition)
                        {
                            remainingData = temp.Substring(0, temp.Length - property.MaximumRepetition);
                            temp = temp.Substring(temp.Length - property.MaximumRepetition, property.MaximumRepetition);
                        }
                        else if (temp.Length <= property.MaximumRepetition)
                        {
                            remainingData = string.Empty;
                        }
                        isMatched = MatchContent(property, ref temp, ref remainingData);
                        // An entry left from an earlier pass is replaced by this pass's result.
                        if (updatedProperties.ContainsKey(property))
                        {
                            updatedProperties.Remove(property);
                        }
                        if (isMatched)
                        {
                            isAnyCharMatched = true;
                            // Padded with prompts so a partly filled required element keeps its
                            // minimum width.
                            if (temp.Length < property.MinimumRepetition)
                            {
                                for (int k = temp.Length; k < property.MinimumRepetition; k++)
                                    temp += maskedEdit.PromptChar;
                            }
                            updatedProperties.Add(property, temp);
                            if (string.IsNullOrEmpty(remainingData))
                            {
                                // All data is placed, so both loops stop.
                                endIndex = -1;
                                break;
                            }
                        }
                        else
                        {
                            UpdateFailedMask(property);
                            // The retry data is gathered from the failed element, offset by how
                            // far endIndex has already moved, through the range end, with the
                            // typed character added.
                            int originalEndIndex = maskedEdit.MaskWrapper.IndexOf(property);
                            int diff = endIndex == originalEndIndex ? 0 : endIndex - originalEndIndex;
                            remainingData = canUpdateFirst ?
                                (typedChar + RetrieveData(maskedEdit.MaskWrapper.IndexOf(property) + diff, startIndex + 1)) :
                                (RetrieveData(maskedEdit.MaskWrapper.IndexOf(property) + diff, startIndex + 1) + typedChar);
                            endIndex--;
                            break;
                        }
                    }
                }
                // A pass that reaches the first element with data still left ends the whole
                // attempt as a failure.
                if (isMatched && remainingData.Length > 0)
                {
                    isMatched = false;
                    endIndex--;
                    break;
                }
            }
            if (isMatched)
            {
                // The typed character ends what the last element of the range took, if it took
                // any, so the caret goes after it, past a literal that a group opened before it.
                MaskProperties last = maskedEdit.MaskWrapper[startIndex];
                // Computed before committing, since UpdateMatchedMaskData replaces MaskData.
                bool endsLast = !canUpdateFirst && updatedProperties.TryGetValue(last, out string lastData) &&
                    lastData.Trim(maskedEdit.PromptChar).Length > 0;
                int index = UpdateMatchedMaskData(updatedProperties, isAnyCharMatched);
                if (endsLast)
                    index = last.StartIndex + last.MaskData.TrimEnd(maskedEdit.PromptChar).Length - 1;
                if (!maskedEdit.UsesPasswordDelay && index < maskedEdit.MaskedText.Length)
                    maskedEdit.SetSelection(index + 1);
                maskedEdit.IsRendered = false;
                return isMatched;
            }
            // On failure the caret goes back to where it was when the call began.
            if (oldSelection != caretIndex)
                caretIndex = oldSelection;
            maskedEdit.SetSelection(caretIndex);
            maskedEdit.IsRendered = false;
            return isMatched;
        }

        /// <summary>
        /// True when some variable element could take a character at the caret. The caret must be
        /// inside it, or it must be optional, or the caret must be within its maximum length from
        /// its start.
        /// </summary>
        private bool CanUpdateQunatifier(int caretIndex)
        {
            bool isValid = false;
            foreach (int index in quantifiersCollection.Keys)
            {
                MaskProperties properties = quantifiersCollection[index];

                // An unbounded maximum stays int.MaxValue instead of being added to StartIndex,
                // which would overflow.
                int maxQuantifierValue = properties.MaximumRepetition == int.MaxValue
                    ? properties.MaximumRepetition : properties.StartIndex + properties.MaximumRepetition;
                if ((caretIndex >= properties.StartIndex &&
                    caretIndex <= properties.EndIndex) || properties.IsOptional || caretIndex <= maxQuantifierValue - 1)
                {
                    isValid = true;
                    break;
                }
            }
            return isValid;
        }

        private bool CanUpdateFirst(int caretIndex, int endIndex)
        {
            if (caretIndex < endIndex)
            {
                endIndex--;
                if (endIndex >= 0)
                {
                    MaskProperties property = maskedEdit.MaskWrapper[endIndex];
                    while (!property.IsOptional)
                    {
                        endIndex--;
                        if (endIndex < 0)
                        {
                            break;
                        }
                        property = maskedEdit.MaskWrapper[endIndex];

                    }
                    if (property.StartIndex == caretIndex)
                    {
                        return true;
                    }
                }
            }
            else if (endIndex >= 0 && caretIndex >= endIndex && maskedEdit.MaskWrapper.Count > 1)
            {
                if (caretIndex != maskedEdit.MaskWrapper[endIndex].StartIndex && maskedEdit.MaskWrapper[endIndex].IsOptional)
                {
                    if (maskedEdit.MaskWrapper[endIndex].StartIndex >= caretIndex && maskedEdit.MaskWrapper[endIndex].EndIndex <= caretIndex)
                    {
                        return true;
                    }
                }
                else if (!maskedEdit.MaskWrapper[endIndex].IsOptional)
                {
                    endIndex--;
                    if (endIndex >= 0)
                    {
                        MaskProperties property = maskedEdit.MaskWrapper[endIndex];
                        while (!property.IsOptional)
                        {
                            endIndex--;
                            if (endIndex < 0)
                            {
                                break;
                            }
                            property = maskedEdit.MaskWrapper[endIndex];

                        }
                        if (property.StartIndex == caretIndex)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Every slot of the alternative becomes prompts, as many as the larger of its current
        /// length or its minimum. This keeps the layout width and drops typed data. Example: "ab"
        /// with minimum 1 becomes "__".
        /// </summary>
        private void ResetGroupMask(MaskProperties properties)
        {
            foreach (MaskProperties property in properties.GroupCollection)
            {
                string currentData = string.Empty;
                int currentMinimum = property.MaskData.Length > property.MinimumRepetition ? property.MaskData.Length
                     : property.MinimumRepetition;
                while (currentData.Length < currentMinimum)
                {
                    currentData = currentData + maskedEdit.PromptChar;
                }
                property.MaskData = currentData;
            }
        }

        /// <summary>
        /// Sum of MinimumRepetition over top-level elements. RegExBackspace compares it with the
        /// trimmed text length to see whether anything beyond the required characters is typed.
        /// </summary>
        private int WrapperCount()
        {
            int result = 0;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                result += property.MinimumRepetition; ;
            }
            return result;
        }

        /// <summary>
        /// After a backspace, re-fits the typed data across elements, walking from caretIndex back
        /// to optionalIndex. Each element takes characters from the end of the data. On failure, the
        /// range end moves one element left and retries. It gives up, returning false, if a group
        /// is in range or no split consumes all the data. On success the new data is committed and
        /// the selection set.
        /// </summary>
        private bool MatchBackspacedRegex(int caretIndex, int optionalIndex, string data)
        {
            string generatedData = data;
            bool isMatched = false;
            updatedProperties = new Dictionary<MaskProperties, string>();
            while (!isMatched && caretIndex != -1 && caretIndex >= optionalIndex)
            {
                for (int i = caretIndex; i >= optionalIndex; i--)
                {
                    MaskProperties property = maskedEdit.MaskWrapper[i];
                    // Groups are not re-fitted here; the caller falls back to a plain splice.
                    if (property.IsGrouping)
                    {
                        return false;
                    }
                    if (!string.IsNullOrEmpty(data))
                    {
                        if (updatedProperties.ContainsKey(property))
                        {
                            updatedProperties.Remove(property);
                        }
                        // The range's last element may accept a suffix below its minimum when it
                        // can repeat.
                        isMatched = MatchOptional(property, ref data, caretIndex == i && maskedEdit.MaskWrapper[caretIndex].MaximumRepetition > 1);
                        if (!isMatched)
                        {
                            UpdateFailedMask(property);
                            // On failure, the range end moves one element left and the data is
                            // restored in full for the retry.
                            caretIndex--;
                            data = generatedData;
                            break;
                        }
                        else if (isMatched && string.IsNullOrEmpty(data))
                        {
                            // Once the data is used up, the elements to the left not yet given
                            // data get their minimum prompts, or nothing when optional.
                            for (; i - 1 >= optionalIndex; i--)
                            {
                                if (!updatedProperties.ContainsKey(maskedEdit.MaskWrapper[i - 1]))
                                {
                                    updatedProperties.Add(maskedEdit.MaskWrapper[i - 1], UpdateMinimum(i - 1));
                                }
                            }
                            break;
                        }
                    }
                    else
                    {
                        // The data ran out before this element. It keeps its data only if a match
                        // already happened and it is a non-empty optional element.
                        if (isMatched && property.IsOptional && !string.IsNullOrEmpty(property.MaskData))
                        {
                            updatedProperties.Add(property, data);
                        }
                        caretIndex--;
                        data = generatedData;
                        break;
                    }
                }
            }
            if (isMatched && string.IsNullOrEmpty(data))
            {
                // Commits all elements and places the caret at the returned selection.
                maskedEdit.SetSelection(UpdateMatchedMaskData(updatedProperties));
                updatedProperties.Clear();
                return isMatched;
            }
            return false;
        }

        /// <summary>
        /// A required element gets prompts up to its minimum, at least one; an optional element
        /// gets nothing.
        /// </summary>
        private string UpdateMinimum(int index)
        {
            string data = string.Empty;
            if (!maskedEdit.MaskWrapper[index].IsOptional)
            {
                data += maskedEdit.PromptChar;
                while (data.Length < maskedEdit.MaskWrapper[index].MinimumRepetition)
                {
                    data += maskedEdit.PromptChar;
                }
            }
            return data;
        }

        /// <summary>
        /// The element takes at most its current MaskData length from the end of data. It keeps the
        /// matching suffix, checks the minimum unless acceptMinimum is set, pads with prompts and
        /// removes the taken part from data. Example: MaskData "___", data "ab12", pattern \d:
        /// "b12" keeps "12" and leaves "ab". On failure it records empty data or prompts.
        /// </summary>
        private bool MatchOptional(MaskProperties property, ref string data, bool acceptMinimum)
        {
            int index = property.MaskData.Length > data.Length ? data.Length : property.MaskData.Length;
            string tempData = data.Substring(data.Length - index, index);
            bool isMatched = false;
            string reverseTemp = ReverseData(tempData);
            foreach (char item in reverseTemp)
            {
                if (IsMatch(item.ToString(), property.RegularExpression))
                    isMatched = true;
                else
                {
                    if (isMatched)
                    {
                        reverseTemp = reverseTemp.Substring(0, reverseTemp.IndexOf(item, 0));
                        if (acceptMinimum || CheckIsMatchedMinimum(reverseTemp, property))
                        {
                            index = reverseTemp.Length;
                            break;
                        }
                    }
                    isMatched = false;
                    break;
                }
            }
            if (isMatched)
            {
                string toUpdate = ReverseData(reverseTemp);
                while (toUpdate.Length < property.MinimumRepetition)
                {
                    toUpdate += maskedEdit.PromptChar;
                }
                updatedProperties.Add(property, toUpdate);
                data = data.Remove(data.Length - index);
                return true;
            }
            else
            {
                updatedProperties.Add(property, property.IsOptional ? string.Empty : UpdatePrompt(property));
                return false;
            }
        }

        /// <summary>
        /// Joins the typed characters of wrapper elements optionalIndex through caretIndex. Plain
        /// elements drop every prompt, and groups drop only their slots' trailing prompts.
        /// </summary>
        string GenerateRegexData(int caretIndex, int optionalIndex)
        {
            string data = string.Empty;
            for (int i = optionalIndex; i <= caretIndex; i++)
            {
                MaskProperties property = maskedEdit.MaskWrapper[i];
                if (property.IsGrouping)
                {
                    data += GenerateGroupingData(property.GroupCollection[property.CurrentGroupMaskIndex]);
                }
                else
                {
                    string maskData = property.MaskData;
                    foreach (char c in maskData)
                    {
                        if (c != maskedEdit.PromptChar)
                        {
                            data = data + c;
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Typed data of one alternative, with each slot's trailing prompts trimmed; literals stay.
        /// </summary>
        string GenerateGroupingData(MaskProperties groupProperty)
        {
            string generatedData = string.Empty;
            foreach (MaskProperties property in groupProperty.GroupCollection)
            {
                generatedData += property.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
            }
            return generatedData;
        }

        /// <summary>
        /// Backspace on a literal. An optional literal, or a required one holding fewer characters
        /// than its minimum, loses the character and its span shrinks. A literal inside a group
        /// blanks itself and cuts the whole group out when its active alternative has no data left.
        /// A required literal outside a group loses characters only above its minimum, so the usual
        /// result is the same text.
        /// </summary>
        void BackSpaceLiteral(MaskProperties property, string maskdata, int caretIndex)
        {
            // Read as (below minimum and required) or optional; && binds tighter than ||.
            if (property.MinimumRepetition > maskdata.Length && !property.IsOptional || (property.IsOptional))
            {
                int charIndex = caretIndex - property.StartIndex;
                int difference = 0;
                if (maskdata.Length > 0)
                {
                    maskdata = maskdata.Remove(charIndex, 1);
                    difference = maskdata.Length - property.MaskData.Length;
                    property.MaskData = maskdata;
                    property.EndIndex = property.EndIndex + difference;
                }
                if (property.StartIndex > property.EndIndex) property.EndIndex = property.StartIndex;
                if (property.IsGrouping)
                {
                    property.MaskData = maskedEdit.PromptChar.ToString();
                    string maskedText = maskedEdit.MaskedText;
                    canRetrieveInnerElement = false;
                    property = GetMaskProperty(caretIndex, true, false);
                    canRetrieveInnerElement = true;
                    if (property == null) return;
                    if (GetDataFromCurrentMask(property.GroupCollection[property.CurrentGroupMaskIndex]).Length == 0)
                    {
                        RemoveOptionalData(property, maskedText);
                        return;
                    }
                    return;
                }
                // With no change in length, the text is restored from Text; otherwise one
                // character is cut at the caret.
                maskedEdit.MaskedText = difference == 0 ? maskedEdit.Text : maskedEdit.MaskedText.Remove(caretIndex, 1);
                UpdateAdjacentMaskPeoprtyIndex(difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
            }
            else
            {
                if (property.IsGrouping)
                {
                    string maskedText = maskedEdit.MaskedText;
                    if (property.IsAlternation)
                    {
                        property.MaskData = maskedEdit.PromptChar.ToString();
                        // Inside an alternation, literal positions hold prompts, so the literal is
                        // replaced by a prompt rather than removed.
                        maskedText = maskedText.Remove(caretIndex, 1).Insert(caretIndex, maskedEdit.PromptChar.ToString());
                    }
                    canRetrieveInnerElement = false;
                    property = GetMaskProperty(caretIndex, true, false);
                    canRetrieveInnerElement = true;
                    if (property != null && property.IsOptional)
                    {
                        if (GetDataFromCurrentMask(property.GroupCollection[property.CurrentGroupMaskIndex], property.IsOptional,
                            true).Length == 0)
                        {
                            RemoveOptionalData(property, maskedText);
                            return;
                        }
                        maskedEdit.MaskedText = maskedText;
                        return;
                    }
                    else
                    {
                        maskedEdit.MaskedText = maskedText;
                        return;
                    }
                }

                string text = maskedEdit.MaskedText;
                string temp = text.Remove(property.StartIndex, maskdata.Length);
                // Only characters above the minimum are removed; at or below it the literal is
                // written back unchanged.
                if (maskdata.Length > property.MinimumRepetition)
                {
                    int charIndex = caretIndex - property.StartIndex;
                    maskdata = maskdata.Remove(charIndex, 1);
                    int difference = maskdata.Length - property.MaskData.Length;
                    property.MaskData = maskdata;
                    property.EndIndex = property.EndIndex + difference;
                    if (property.StartIndex > property.EndIndex) property.EndIndex = property.StartIndex;
                    UpdateAdjacentMaskPeoprtyIndex(difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                }
                maskedEdit.MaskedText = temp.Insert(property.StartIndex, maskdata);
            }
        }

        /// <summary>
        /// Cuts the group's slice, from StartIndex through EndIndex inclusive, out of the text,
        /// collapses its span to StartIndex and shifts later elements back by the slice length.
        /// Example: span 4..6 removes 3 characters, the span becomes 4..4, and later elements move
        /// by -3. An alternation's slots are reset to prompts.
        /// </summary>
        void RemoveOptionalData(MaskProperties property, string originalText)
        {
            originalText = originalText.Remove(property.StartIndex, property.EndIndex - property.StartIndex + 1);
            int difference = property.StartIndex - property.EndIndex;
            property.EndIndex += difference;
            UpdateAdjacentMaskPeoprtyIndex(difference - 1, maskedEdit.MaskWrapper.IndexOf(property) + 1);
            if (property.IsAlternation)
                ResetGroupMask(property.GroupCollection[property.CurrentGroupMaskIndex]);
            maskedEdit.MaskedText = originalText;
        }

        /// <summary>
        /// Typed data of an alternative. Literals are left out only when both flags are set, so an
        /// optional group that shows only its literals counts as empty.
        /// </summary>
        string GetDataFromCurrentMask(MaskProperties properties, bool isGroupOptional = false, bool isLiteral = false)
        {
            string result = string.Empty;
            foreach (MaskProperties property in properties.GroupCollection)
            {
                if (property.IsLiteral == true && isLiteral && isGroupOptional)
                    result += string.Empty;
                else
                    result += property.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
            }
            return result;
        }

        /// <summary>
        /// Places a typed character that equals a literal. An optional RegEx literal overwrites its
        /// character at the caret, or takes the character when empty, and shifts later elements
        /// when it grows. Otherwise a literal inside a group writes the character into the text,
        /// and one outside a group leaves the text as it was. The caret always ends one past
        /// caretIndex.
        /// </summary>
        void UpdateLiteral(int caretIndex, MaskProperties property, char typedChar)
        {
            maskedEdit.IsRendered = true;
            isLiteralChar = false;
            if (property.IsOptional && maskedEdit.MaskType == MaskType.RegEx)
            {
                string maskText = maskedEdit.MaskedText;
                string maskData = property.MaskData;
                int charIndex = caretIndex - property.StartIndex;
                if (property.MaskData.Length > 0)
                {
                    maskText = maskText.Remove(caretIndex, 1);
                    maskData = maskData.Remove(charIndex, 1);
                }
                string newText = maskText.Insert(caretIndex, typedChar.ToString());
                string newData = maskData.Insert(charIndex, typedChar.ToString());
                int difference = newData.Length - property.MaskData.Length;

                if (difference > 0)
                {
                    // An empty optional element already spans its own start index, so its end
                    // moves one less. Example: an empty literal at 5..5 receiving "-" keeps
                    // EndIndex 5.
                    property.EndIndex += property.IsOptional && string.IsNullOrEmpty(property.MaskData) ? (difference - 1) : difference;
                    UpdateAdjacentMaskPeoprtyIndex(difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                }
                property.MaskData = newData;
                maskedEdit.MaskedText = newText;

            }
            else
            {
                int index = caretIndex - property.StartIndex;
                // With the caret inside a multi-character literal, the character is inserted into
                // its data and later spans shift.
                if (index > 0)
                {
                    string temp = property.MaskData.Insert(index, typedChar.ToString());
                    int difference = temp.Length - property.MaskData.Length;
                    property.MaskData = temp;
                    property.EndIndex += difference;
                    UpdateAdjacentMaskPeoprtyIndex(difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                }
                if (typedChar.ToString() == property.RegularExpression.TrimStart(new char[] { '\\' }))
                {
                    if (property.IsGrouping)
                    {
                        property.MaskData = property.RegularExpression.TrimStart(new char[] { '\\' });
                        string text = maskedEdit.MaskedText;
                        canRetrieveInnerElement = false;
                        MaskProperties innerProperty = GetMaskProperty(caretIndex, true, false);
                        canRetrieveInnerElement = true;
                        // The typed literal takes the place of the one a required group, or an
                        // optional group that shows it at the caret, already has in the text, or of
                        // the prompt an alternation group holds for each untyped literal.
                        if (!innerProperty.IsOptional || (innerProperty.IsOptional && caretIndex < text.Length && text[caretIndex].ToString() == property.MaskData) ||
                            innerProperty.IsAlternation && caretIndex < text.Length && text[caretIndex] == maskedEdit.PromptChar)
                            text = text.Remove(caretIndex, 1);
                        else
                        {
                            // Of several optional groups at the caret that take no width, the
                            // first that takes the literal opens whole, as before a required element.
                            int groupIndex = MatchWithPrevOptionalMask(typedChar, caretIndex);
                            // Tries each matching optional group in turn, up to the caret's group.
                            for (; groupIndex >= 0 && groupIndex < maskedEdit.MaskWrapper.IndexOf(innerProperty);
                                groupIndex = MatchWithPrevOptionalMask(typedChar, caretIndex, groupIndex + 1))
                            {
                                if (FindExactMatch(caretIndex, typedChar, groupIndex)) return;
                            }
                        }
                        maskedEdit.MaskedText = text.Insert(caretIndex, typedChar.ToString());
                    }
                    else
                    {
                        // A literal outside a group is already in the text; the text is only shown
                        // again, and with password delay the flag makes MatchWithMask report
                        // false.
                        maskedEdit.Text = maskedEdit.MaskedText;
                        isLiteralChar = maskedEdit.EnablePasswordDelay;
                    }
                    
                }
                else
                {
                    // A non-matching character leaves the text as Text shows it.
                    maskedEdit.MaskedText = maskedEdit.Text;
                }
            }
            maskedEdit.IsRendered = false;
            maskedEdit.SetSelection(caretIndex + 1);
        }

        /// <summary>
        /// Concatenated MaskData, prompts included, of the required slots and non-empty optional
        /// slots, recursing into nested groups' active alternatives. Its length is the width the
        /// alternative occupies in the text.
        /// </summary>
        string RetrieveMaskLength(MaskProperties properties)
        {
            string result = string.Empty;
            foreach (MaskProperties property in properties.GroupCollection)
            {
                if ((!property.IsOptional) || (property.IsOptional && property.MaskData.Length > 0))
                {
                    if (property.GroupCollection.Count > 0)
                    {
                        result += RetrieveMaskLength(property.GroupCollection[property.CurrentGroupMaskIndex]);
                        continue;
                    }
                    result += property.MaskData;
                }
            }
            return result;
        }

        /// <summary>
        /// Index of the optional element spanning the caret, if typedChar fits its pattern or it is
        /// a group. Otherwise -1. Only the first optional element from fromIndex spanning the caret is
        /// checked.
        /// </summary>
        private int MatchWithPrevOptionalMask(char typedChar, int caretIndex, int fromIndex = 0)
        {
            int optionalMaskIndex = -1;
            foreach (MaskProperties property in maskedEdit.MaskWrapper.Skip(fromIndex))
            {
                if (property.IsOptional && (caretIndex >= property.StartIndex && caretIndex <= property.EndIndex))
                {
                    if (property.GroupCollection.Count > 0 || (IsMatch(typedChar.ToString(), property.RegularExpression)))
                    {
                        optionalMaskIndex = maskedEdit.MaskWrapper.IndexOf(property);
                        break;
                    }
                    // Only the first optional element spanning the caret is considered, even when
                    // it rejects the character.
                    break;
                }
            }
            return optionalMaskIndex;
        }

        /// <summary>
        /// Re-fits data into a group during FindExactMatch. The active alternative's data, without
        /// the typed character, is joined with the data passed on. Each alternative then tries to
        /// take it through BackTrackGrouping. The first that takes everything commits its slots,
        /// widens the group, becomes active and has the old alternative's slots reset. On a miss,
        /// remainingData is rebuilt from the later elements plus the typed character.
        /// </summary>
        private bool MatchGroup(MaskProperties property, char typedChar, int caretIndex, bool removePrompt,
            int unchangedEndIndex, ref string remainingData, ref int endIndex)
        {
            bool isMatched = false;
            int maskIndex = maskedEdit.MaskWrapper.IndexOf(property);
            // Data moved back from a later element goes before the literals that end the group.
            bool isMovedBack = maskIndex < unchangedEndIndex;
            MaskProperties current = property.GroupCollection[property.CurrentGroupMaskIndex];
            string groupData = GenerateTextForGrouping(current, typedChar, caretIndex, false);
            // Example: alternative data "12-" ending in literal "-" with "3" moved back gives
            // "123-".
            remainingData = groupData.Insert(groupData.Length - (isMovedBack ? TrailingLiteralLength(current, groupData) : 0), remainingData);
            foreach (MaskProperties groupProperty in property.GroupCollection)
            {
                Dictionary<MaskProperties, string> passedGroupProperty = new Dictionary<MaskProperties, string>();
                isMatched = BackTrackGrouping(groupProperty, ref remainingData, passedGroupProperty, caretIndex, typedChar);
                // Data moved back into the group from a later element must fill the group's slots.
                if (isMovedBack && passedGroupProperty.Any(passed => passed.Value.Length < passed.Key.MinimumRepetition))
                    isMatched = false;
                if (isMatched && string.IsNullOrEmpty(remainingData))
                {
                    foreach (MaskProperties keyProperty in passedGroupProperty.Keys)
                    {
                        MaskProperties groupMask = groupProperty.GroupCollection[groupProperty.GroupCollection.IndexOf(keyProperty)];

                        // An empty optional slot counts as width 1, because it spans its own start
                        // index.
                        int mask = !groupMask.IsOptional || !string.IsNullOrEmpty(groupMask.MaskData) ? groupMask.MaskData.Length : 1;
                        // Data shorter than the slot's minimum is padded with prompts, as for a slot
                        // outside a group.
                        string passedData = passedGroupProperty[keyProperty].PadRight(groupMask.MinimumRepetition, maskedEdit.PromptChar);
                        int difference = passedData.Length - mask;
                        groupMask.EndIndex += difference;
                        int maskLength = groupMask.MaskData.Length;
                        groupMask.MaskData = passedData;
                        if (groupMask.MaskData.Length - maskLength > 0)
                        {
                            UpdateIndexForInnerGroup(groupProperty, groupProperty.GroupCollection.IndexOf(keyProperty) + 1,
                                groupMask.MaskData.Length - maskLength);
                        }
                    }
                    // Tells FindExactMatch to stop walking left.
                    endIndex = -1;
                    int totalLength = FindCurrentGroupEndIndex(groupProperty, removePrompt);
                    if (totalLength != 0)
                    {
                        // The group only grows here; a shorter layout keeps its current end.
                        int changeMaxLength = property.StartIndex + totalLength - property.EndIndex;
                        if (changeMaxLength > 0)
                        {
                            property.EndIndex += changeMaxLength;
                            UpdateAdjacentMaskPeoprtyIndex(changeMaxLength, maskIndex + 1);
                        }
                    }
                    int changedCurMaskIndex = property.GroupCollection.IndexOf(groupProperty);
                    if (property.CurrentGroupMaskIndex != changedCurMaskIndex)
                    {
                        foreach (MaskProperties groupMask in property.GroupCollection[property.CurrentGroupMaskIndex].GroupCollection)
                        {
                            int mask = !groupMask.IsOptional || !string.IsNullOrEmpty(groupMask.MaskData) ? groupMask.MaskData.Length : 1;
                            groupMask.MaskData = !groupMask.IsOptional || !string.IsNullOrEmpty(groupMask.MaskData) ? UpdatePrompt(groupMask) : string.Empty;
                            int x = 1 - mask;
                            if (x != 0)
                            {
                                groupMask.EndIndex += x;
                                UpdateIndexForInnerGroup(groupProperty, changedCurMaskIndex, x);
                            }
                        }
                        property.CurrentGroupMaskIndex = changedCurMaskIndex;
                    }
                    // When the group ends where the next element starts, later elements shift one
                    // place so they no longer share the group's last index.
                    if (maskIndex + 1 < maskedEdit.MaskWrapper.Count && property.EndIndex == maskedEdit.MaskWrapper[maskIndex + 1].StartIndex)
                    {
                        UpdateAdjacentMaskPeoprtyIndex(1, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                    }
                    break;
                }
                else
                {
                    int index = maskedEdit.MaskWrapper.IndexOf(property);
                    int diff = endIndex == index ? 0 : endIndex - index;
                    remainingData = RetrieveData(maskedEdit.MaskWrapper.IndexOf(property) + diff, unchangedEndIndex + 1) + typedChar;
                    isMatched = false;
                }
            }
            return isMatched;
        }

        /// <summary>
        /// Builds an alternative's data for re-fitting. The slot spanning the caret contributes the
        /// typed character instead of its data, or the character is appended when no slot spans it.
        /// Zero-width optional slots are skipped, and a literal is included only when the text
        /// shows it at its start. With includeTypedChar false, only existing data is returned.
        /// </summary>
        private string GenerateTextForGrouping(MaskProperties groupMask, char typedChar, int caretIndex, bool includeTypedChar = true)
        {
            string result = string.Empty;
            bool typeCharIncluded = false;
            foreach (MaskProperties property in groupMask.GroupCollection)
            {
                int propIndex = groupMask.GroupCollection.IndexOf(property);
                if (property.IsOptional && propIndex + 1 < groupMask.GroupCollection.Count &&
                    property.EndIndex == groupMask.GroupCollection[propIndex + 1].StartIndex)
                {
                    result += string.Empty;
                    continue;
                }
                if (caretIndex >= property.StartIndex && caretIndex <= property.EndIndex && includeTypedChar)
                {
                    typeCharIncluded = true;
                    result += typedChar;
                }
                else
                {
                    if (property.IsLiteral != true)
                        result += property.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
                    else
                    {
                        if (property.StartIndex >= 0 && property.StartIndex < maskedEdit.MaskedText.Length)
                        {
                            char maskChar = maskedEdit.MaskedText[property.StartIndex];
                            {
                                if (maskChar.ToString() == property.MaskData && maskChar != maskedEdit.PromptChar)
                                    result += maskChar;
                            }
                        }
                    }
                }
            }
            if (!typeCharIncluded && includeTypedChar)
                result += typedChar;
            return result;
        }

        /// <summary>
        /// Length of the literals that end an alternative after a slot, when data ends with them.
        /// </summary>
        private static int TrailingLiteralLength(MaskProperties alternative, string data)
        {
            // Example: an alternative of \d, "-", ")" with data "12-)" gives the trailing literals
            // "-)", length 2.
            List<MaskProperties> literals = alternative.GroupCollection.Reverse().TakeWhile(element => element.IsLiteral == true).ToList();
            string trailing = string.Concat(literals.Select(element => element.MaskData).Reverse());
            return literals.Count < alternative.GroupCollection.Count && trailing.Length > 0 && data.EndsWith(trailing) ? trailing.Length : 0;
        }

        /// <summary>
        /// Finds the slot of alternative groupIndex at the caret, recursing into nested groups. An
        /// optional slot qualifies only if it takes width, meaning it ends away from the next
        /// slot's start or is last. With checkMaxRange a slot also qualifies while the caret is
        /// below its start plus its maximum. The chosen slot is marked as grouped and given the
        /// group's flags, so callers know to update the parent.
        /// </summary>
        private MaskProperties GetInnerMaskProperty(MaskProperties property, int caretIndex, int groupIndex, bool checkMaxRange = false)
        {
            MaskProperties requriedMask = null;
            MaskProperties innerGroup = property.GroupCollection[groupIndex];
            foreach (MaskProperties innerProperty in innerGroup.GroupCollection)
            {
                bool isAlternation = property.IsAlternation;
                bool isNeedUpdateOptional = false;
                if (innerProperty.IsOptional)
                {
                    int currentIndex = innerGroup.GroupCollection.IndexOf(innerProperty);
                    if (currentIndex + 1 < innerGroup.GroupCollection.Count && innerProperty.EndIndex !=
                        innerGroup.GroupCollection[currentIndex + 1].StartIndex)
                    {
                        isNeedUpdateOptional = true;
                    }
                    else if (currentIndex + 1 >= innerGroup.GroupCollection.Count)
                    {
                        isNeedUpdateOptional = true;
                    }
                }
                if (caretIndex >= innerProperty.StartIndex &&
                    caretIndex <= innerProperty.EndIndex && innerProperty.GroupCollection.Count > 0)
                {
                    innerProperty.CurrentGroupMaskIndex = innerGroupIndex != -1 ? innerGroupIndex : property.CurrentGroupMaskIndex;
                    return GetInnerMaskProperty(innerProperty, caretIndex, innerProperty.CurrentGroupMaskIndex);
                }
                if (checkMaxRange)
                {
                    int maxRange = innerProperty.MaximumRepetition == int.MaxValue ? innerProperty.MaximumRepetition :
                        innerProperty.StartIndex + innerProperty.MaximumRepetition;
                    if ((innerProperty.IsOptional && isNeedUpdateOptional) || !innerProperty.IsOptional)
                    {
                        if (caretIndex <= maxRange - 1)
                        {
                            innerProperty.IsGrouping = true;
                            innerProperty.IsAlternation = isAlternation;
                            innerProperty.CurrentGroupMaskIndex = property.CurrentGroupMaskIndex;
                            requriedMask = innerProperty;
                            break;
                        }
                    }
                }
                if ((innerProperty.IsOptional && isNeedUpdateOptional) || !innerProperty.IsOptional)
                {
                    if (caretIndex >= innerProperty.StartIndex && caretIndex <= innerProperty.EndIndex)
                    {
                        innerProperty.IsGrouping = true;
                        innerProperty.IsAlternation = isAlternation;
                        innerProperty.CurrentGroupMaskIndex = property.CurrentGroupMaskIndex;
                        requriedMask = innerProperty;
                        break;
                    }
                }
            }
            return requriedMask;
        }

        /// <summary>
        /// First top-level element that is not a group and whose span holds the caret, or null.
        /// </summary>
        private MaskProperties FindNextMask(int caretIndex)
        {
            MaskProperties requiredMask = null;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                if (!property.IsGrouping && caretIndex >= property.StartIndex && caretIndex <= property.EndIndex)
                {
                    requiredMask = property;
                    break;
                }
            }
            return requiredMask;
        }

        /// <summary>
        /// Feeds the remaining data to each slot of an alternative in order, recursing into a
        /// nested group that spans the caret. It stops at the first failure or when the data runs
        /// out, and returns the last slot's result.
        /// </summary>
        private bool BackTrackGrouping(MaskProperties groupProperties, ref string remainingData, Dictionary<MaskProperties, string> passedGroupProperty,
            int caretIndex, char typedChar)
        {
            bool isMatched = false;
            foreach (MaskProperties innerGroup in groupProperties.GroupCollection)
            {
                if (innerGroup.GroupCollection.Count > 0)
                {
                    if (caretIndex >= innerGroup.StartIndex && caretIndex <= innerGroup.EndIndex)
                    {
                        foreach (MaskProperties innerProperty in innerGroup.GroupCollection)
                        {
                            isMatched = BackTrackGrouping(innerProperty, ref remainingData, passedGroupProperty, caretIndex, typedChar);
                            if (!isMatched) break;
                            if (string.IsNullOrEmpty(remainingData)) break;
                        }
                    }
                }
                else if (innerGroup.GroupCollection.Count == 0)
                {
                    isMatched = MatchDataWithGroupElement(innerGroup, ref remainingData, passedGroupProperty);
                    if (!isMatched) break;
                    if (string.IsNullOrEmpty(remainingData)) break;
                }
            }
            return isMatched;
        }

        /// <summary>
        /// Width of an alternative minus one. Without removePrompt, each element counts its data
        /// length, or the alternative's MinimumRepetition when that is not smaller. With
        /// removePrompt, only typed characters count.
        /// </summary>
        private int FindCurrentGroupEndIndex(MaskProperties property, bool removePrompt)
        {
            int index = 0;
            foreach (MaskProperties innerProperty in property.GroupCollection)
            {
                if (innerProperty.GroupCollection.Count > 0)
                {
                    index += FindCurrentGroupEndIndex(innerProperty, removePrompt);
                }
                if (!removePrompt)
                {
                    if (innerProperty.MaskData.Length <= property.MinimumRepetition)
                        index += property.MinimumRepetition;
                    else
                        index += innerProperty.MaskData.Length;
                }
                else
                    index += innerProperty.MaskData.Trim(new char[] { maskedEdit.PromptChar }).Length;
            }
            return index - 1;
        }

        /// <summary>
        /// Walks forward over empty optional elements and stops at the first element that is not
        /// one, or at the last element.
        /// </summary>
        private MaskProperties MoveToNonOptionalMask(MaskProperties nextProp)
        {
            while (nextProp.IsOptional && string.IsNullOrEmpty(nextProp.MaskData))
            {
                int index = maskedEdit.MaskWrapper.IndexOf(nextProp);
                if (index + 1 >= maskedEdit.MaskWrapper.Count) break;
                nextProp = maskedEdit.MaskWrapper[index + 1];
            }
            return nextProp;
        }

        /// <summary>
        /// Records the failed element as empty, or prompts when required. Every required element
        /// already recorded with data that holds no prompt is reset to prompts, because its data
        /// goes back into the retry.
        /// </summary>
        void UpdateFailedMask(MaskProperties property)
        {
            if (!updatedProperties.ContainsKey(property))
            {
                updatedProperties.Add(property, property.IsOptional ? string.Empty : UpdatePrompt(property));
            }
            if (updatedProperties.Count > 0)
            {
                Dictionary<MaskProperties, string> tempProp = new Dictionary<MaskProperties, string>();
                foreach (MaskProperties mask in updatedProperties.Keys)
                {
                    if (!updatedProperties[mask].Contains(maskedEdit.PromptChar.ToString()))
                    {
                        if (!mask.IsOptional)
                            tempProp.Add(mask, UpdatePrompt(mask));
                    }
                }
                foreach (MaskProperties mask in tempProp.Keys)
                {
                    updatedProperties[mask] = tempProp[mask];
                }
            }
        }

        /// <summary>
        /// Removes every prompt from the element's data; a group slot also adds the typed data of
        /// its alternative's slots.
        /// </summary>
        private string RemovePrompt(MaskProperties property)
        {
            string data = property.MaskData;
            while (data.Contains(maskedEdit.PromptChar.ToString()))
                data = data.Remove(data.IndexOf(maskedEdit.PromptChar), 1);
            if (property.IsGrouping)
            {
                foreach (MaskProperties innerProperty in property.GroupCollection[property.CurrentGroupMaskIndex].GroupCollection)
                {
                    data += innerProperty.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
                }
            }
            return data;
        }

        /// <summary>
        /// Writes the new data into each element, adjusts its end and shifts later elements, then
        /// rebuilds MaskedText from all elements. It returns the selection, clamped to the text.
        /// Example: an empty optional slot at 3..3 receiving "ab" has diff 2, so EndIndex becomes
        /// 4.
        /// </summary>
        private int UpdateMatchedMaskData(Dictionary<MaskProperties, string> updatedMaskProperties, bool regexRemove = false)
        {
            foreach (KeyValuePair<MaskProperties, string> newMask in updatedMaskProperties)
            {
                int propertyIndex = maskedEdit.MaskWrapper.IndexOf(newMask.Key);
                if (propertyIndex >= 0)
                {
                    MaskProperties actualMask = maskedEdit.MaskWrapper[propertyIndex];
                    int diff = newMask.Value.Length - actualMask.MaskData.Length;
                    if (diff != 0)
                    {
                        actualMask.EndIndex += actualMask.IsOptional && string.IsNullOrEmpty(actualMask.MaskData) ? (diff - 1) : diff;
                        if (actualMask.StartIndex > actualMask.EndIndex)
                            actualMask.EndIndex = actualMask.StartIndex;
                        UpdateAdjacentMaskPeoprtyIndex(diff, propertyIndex + 1);
                    }
                    actualMask.MaskData = newMask.Value;
                }
            }
            updatedProperties.Clear();
            int selection = maskedEdit.SelectionStart;
            if (selection > maskedEdit.MaskedText.Length)
                selection = maskedEdit.MaskedText.Length - 1;
            if (maskedEdit.EnablePasswordDelay)
                maskedEdit.CharPosition = selection;
            maskedEdit.MaskedText = GenerateMaskText(regexRemove);
            return selection;
        }

        /// <summary>
        /// Rebuilds the whole text from the elements. A group that shows expands its active
        /// alternative, including one nested level. Literals in non-alternation groups come from
        /// their pattern, and empty slots get a single prompt. Typed characters become PasswordChar
        /// in password mode. With removePrompt, group content drops trailing prompts.
        /// </summary>
        private string GenerateMaskText(bool removePrompt = false)
        {
            string text = string.Empty;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                // An optional group that starts where the next element starts, or at the end of
                // the text with no width of its own, has nothing typed to show.
                if (property.IsGrouping && (AddsGroupSlots(property) || property.EndIndex > property.StartIndex))
                {
                    for (int i = 0; i < property.GroupCollection.Count; i++)
                    {
                        if (i == property.CurrentGroupMaskIndex)
                        {
                            foreach (MaskProperties innerGroup in property.GroupCollection[i].GroupCollection)
                            {
                                if (innerGroup.GroupCollection.Count > 0)
                                {
                                    foreach (MaskProperties superInner in innerGroup.GroupCollection)
                                    {
                                        foreach (MaskProperties superInnerChar in superInner.GroupCollection)
                                        {
                                            if (innerGroup.CurrentGroupMaskIndex == innerGroup.GroupCollection.IndexOf(superInner))
                                            {
                                                if (string.IsNullOrEmpty(superInnerChar.MaskData))
                                                {
                                                    superInnerChar.MaskData = maskedEdit.PromptChar.ToString();
                                                }
                                                if (!removePrompt)
                                                {
                                                    string tempString = superInnerChar.IsLiteral == true && !property.IsAlternation
                                                    ? superInnerChar.RegularExpression.TrimStart(new char[] { '\\' })
                                                    : (maskedEdit.PasswordChar == char.MinValue
                                                    ? innerGroup.MaskData : GetPasswordData(innerGroup, innerGroup.MaskData));
                                                    text += tempString;
                                                }
                                                else
                                                {
                                                    string tempString = superInnerChar.IsLiteral == true && !property.IsAlternation ?
                                                         superInnerChar.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar }) :
                                                        (maskedEdit.PasswordChar != char.MinValue ?
                                                        GetPasswordData(innerGroup, innerGroup.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar })) :
                                                        innerGroup.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar }));
                                                    text += tempString;
                                                }
                                            }
                                        }
                                    }
                                    continue;
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(innerGroup.MaskData))
                                    {
                                        innerGroup.MaskData = maskedEdit.PromptChar.ToString();
                                    }
                                    if (!removePrompt)
                                    {

                                        string tempString = innerGroup.IsLiteral == true && !property.IsAlternation
                                        ? innerGroup.RegularExpression.TrimStart(new char[] { '\\' })
                                        : (maskedEdit.PasswordChar == char.MinValue
                                        ? innerGroup.MaskData : GetPasswordData(innerGroup, innerGroup.MaskData));
                                        text += tempString;
                                    }
                                    else
                                    {
                                        string tempString = innerGroup.IsLiteral == true && !property.IsAlternation ?
                                             innerGroup.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar }) :
                                            (maskedEdit.PasswordChar != char.MinValue ?
                                            GetPasswordData(innerGroup, innerGroup.MaskData) : innerGroup.MaskData);
                                        text += tempString;
                                    }
                                }
                            }
                        }
                    }
                }
                text += maskedEdit.PasswordChar == char.MinValue ? property.MaskData : GetPasswordData(property, property.MaskData);
            }
            return text;
        }

        /// <summary>
        /// Prompt-free data of wrapper elements index through endIndex - 1.
        /// </summary>
        private string RetrieveData(int index, int endIndex)
        {
            string retrieveData = string.Empty;
            for (int i = index; i < endIndex; i++)
            {
                retrieveData += RemovePrompt(maskedEdit.MaskWrapper[i]);
            }
            return retrieveData;
        }

        /// <summary>
        /// One prompt, or MinimumRepetition prompts when larger.
        /// </summary>
        private string UpdatePrompt(MaskProperties property)
        {
            string items = maskedEdit.PromptChar.ToString();
            while (items.Length < property.MinimumRepetition)
            {
                items += maskedEdit.PromptChar;
            }
            return items;
        }

        /// <summary>
        /// True when any group element ends before the caret.
        /// </summary>
        private bool HasPrevElementGroup(int caretIndex)
        {
            bool isValid = false;
            int index = caretIndex - 1;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                if (property.EndIndex <= index && property.IsGrouping)
                {
                    return true;
                }
            }
            return isValid;
        }

        /// <summary>
        /// First prompt element at or after index; group elements do not count. If none exists, the
        /// element at index is returned.
        /// </summary>
        MaskProperties GetNextPromtMask(int index)
        {
            MaskProperties property = maskedEdit.MaskWrapper[index];
            for (int i = index; i < maskedEdit.MaskWrapper.Count; i++)
            {
                if (maskedEdit.MaskWrapper[i].IsPromptChar == true)
                {
                    property = maskedEdit.MaskWrapper[i];
                    break;
                }
            }
            return property;
        }
        /// <summary>
        /// Last prompt element or group before index, passing over an optional group that takes no
        /// width in the text, or the element at index itself when none exists.
        /// </summary>
        MaskProperties GetPrevPromtMask(int index)
        {
            MaskProperties property = maskedEdit.MaskWrapper[index];
            for (int i = index - 1; i >= 0; i--)
            {
                if (maskedEdit.MaskWrapper[i].IsPromptChar == true || maskedEdit.MaskWrapper[i].IsGrouping && AddsGroupSlots(maskedEdit.MaskWrapper[i]))
                {
                    property = maskedEdit.MaskWrapper[i];
                    break;
                }
            }
            return property;
        }
        /// <summary>
        /// Inserts typedChar into a RegEx slot if it matches the slot's pattern, after changing its
        /// case when the slot forces case. A full slot with the caret on a boundary first offers the
        /// character to the neighbour. The caret position is clamped into the slot's typed part,
        /// and the slot is padded to its minimum. Its growth is then carried to later elements.
        /// </summary>
        bool MatchRegExInput(char typedChar, MaskProperties property, int caretIndex)
        {
            // Case is forced before matching, so a lowercase-only pattern accepts a typed
            // uppercase letter.
            if (property.IsUpperCase != null)
                typedChar = property.IsUpperCase == true ? typedChar.ToString().ToUpper()[0] : typedChar.ToString().ToLower()[0];
            if (IsMatch(typedChar.ToString(), property.RegularExpression))
            {
                // Typed part of the slot; the trailing prompts are room still left to fill.
                string tempMaskData = property.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar });
                if (property.MaximumRepetition == tempMaskData.Length)
                {
                    // When the slot is full and the caret sits on its boundary, the character is
                    // offered to the neighbour first.
                    if ((caretIndex > 0 && caretIndex == property.StartIndex) ||
               (maskedEdit.MaskedText.Length > caretIndex && caretIndex == property.EndIndex + 1))
                    {
                        if (MatchAdjacentMaskWrapper(typedChar, property, caretIndex))
                            return true;
                    }
                }
                string data = maskedEdit.MaskedText;
                if (!string.IsNullOrEmpty(data)
                    && data.Length >= property.StartIndex + property.MaskData.Length)
                {
                    data = data.Remove(property.StartIndex, property.MaskData.Length);
                }
                int charIndex = caretIndex - property.StartIndex;
                // Full slot: the character at the caret is replaced. Example: "123" with maximum 3
                // and the caret on "2", typing 9, gives "193".
                if (property.MaximumRepetition == tempMaskData.Length)
                    tempMaskData = tempMaskData.Remove(charIndex, 1);
                // Typing past an empty slot lands at its first position.
                if (string.IsNullOrEmpty(tempMaskData) && charIndex > 0)
                {
                    charIndex = 0;
                    caretIndex = property.StartIndex;
                }
                // A caret beyond the typed part is pulled back to its end. Example: "1" in a slot
                // starting at 4 with caret 7 becomes charIndex 1 and caret 5.
                if (!string.IsNullOrEmpty(tempMaskData) && charIndex > tempMaskData.Length)
                {
                    charIndex = tempMaskData.Length;
                    caretIndex = property.StartIndex + tempMaskData.Length;
                }
                if (charIndex < 0 || charIndex > tempMaskData.Length) return false;
                string toUpdate = tempMaskData.Insert(charIndex, typedChar.ToString());
                while (toUpdate.Length < property.MinimumRepetition)
                {
                    toUpdate += maskedEdit.PromptChar;
                }
                string text = data.Insert(property.StartIndex, maskedEdit.PasswordChar != char.MinValue ? GetPasswordData(property,
                    toUpdate) : toUpdate);
                int diff = toUpdate.Length - property.MaskData.Length;
                if (diff != 0)
                {
                    // An empty optional slot already spans one index, so its end grows one less.
                    property.EndIndex += property.IsOptional && string.IsNullOrEmpty(property.MaskData) ? (diff - 1) : diff;
                }
                property.MaskData = toUpdate;
                if (property.IsGrouping)
                {
                    MaskProperties slot = property;
                    canRetrieveInnerElement = false;
                    property = GetMaskProperty(caretIndex, true, false);
                    canRetrieveInnerElement = true;
                    property.EndIndex += diff;
                    // Later slots of the group move with the slot's growth.
                    MaskProperties alternative = property.GroupCollection[property.CurrentGroupMaskIndex];
                    if (alternative.GroupCollection.Contains(slot))
                        UpdateIndexForInnerGroup(alternative, alternative.GroupCollection.IndexOf(slot) + 1, diff);
                }
                int index = maskedEdit.MaskWrapper.IndexOf(property);
                UpdateAdjacentMaskPeoprtyIndex(diff, index + 1);
                if (maskedEdit.EnablePasswordDelay)
                    maskedEdit.CharPosition = caretIndex;
                maskedEdit.MaskedText = text;
                if (!maskedEdit.UsesPasswordDelay)
                    maskedEdit.SetSelection(caretIndex + 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For prompt slots, every typed character becomes PasswordChar and prompts stay; other
        /// elements are returned as given.
        /// </summary>
        private string GetPasswordData(MaskProperties properties, string maskData)
        {
            string result = string.Empty;
            if (properties.IsPromptChar == true)
            {
                for (int i = 0; i < maskData.Length; i++)
                {
                    result = result + ((maskData[i] != maskedEdit.PromptChar) ? maskedEdit.PasswordChar : maskedEdit.PromptChar);
                }
            }
            else
            {
                result = maskData;
            }
            return result;
        }

        /// <summary>
        /// Shifts the spans of wrapper elements from startIndex on by diff; groups shift their
        /// slots too.
        /// </summary>
        void UpdateAdjacentMaskPeoprtyIndex(int diff, int startIndex)
        {
            for (int i = startIndex; i < maskedEdit.MaskWrapper.Count; i++)
            {
                if (maskedEdit.MaskWrapper[i].GroupCollection.Count > 0)
                {
                    UpdateAdjacentIndexForGrouping(maskedEdit.MaskWrapper[i], diff);
                    continue;
                }
                maskedEdit.MaskWrapper[i].StartIndex += diff;
                maskedEdit.MaskWrapper[i].EndIndex += diff;
            }
        }

        /// <summary>
        /// Offers the character to the previous element when it is not full. IsPromptChar being
        /// null also passes the test, which covers groups. A group goes to UpdateGrouping unless a
        /// replay is running. A plain slot gets the character at the caret when it can repeat and
        /// has room, or else at the caret minus one, its last position. If the current element is
        /// empty, the next element is tried instead.
        /// </summary>
        bool UpdatePreviousAdjacent(int maskIndex, char typedChar, int caretIndex, MaskProperties property)
        {
            MaskProperties prevProperty = maskedEdit.MaskWrapper[maskIndex - 1];
            if (prevProperty.IsPromptChar != false &&
                prevProperty.MaximumRepetition != prevProperty.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar }).Length)
            {
                if (prevProperty.GroupCollection.Count > 0 && !isGroupRender)
                    return UpdateGrouping(prevProperty, caretIndex, typedChar);
                else if (isGroupRender)
                    return false;
                int appendLenth = 1;
                if (prevProperty.MaximumRepetition > 1 && prevProperty.MaskData.Length < prevProperty.MaximumRepetition)
                    appendLenth = 0;
                return MatchRegExInput(typedChar, prevProperty, caretIndex - appendLenth);
            }
            else if (string.IsNullOrEmpty(property.MaskData) && maskIndex + 1 < maskedEdit.MaskWrapper.Count)
            {
                if (maskIndex + 1 < maskedEdit.MaskWrapper.Count)
                    return UpdateNextAdjacent(maskIndex, typedChar, caretIndex);
            }
            return false;
        }

        /// <summary>
        /// A following literal takes the character if its data contains it, or if it is optional
        /// and its pattern matches. A following prompt slot that is not full takes it at the caret,
        /// or at caret - 1 when it can repeat and has room.
        /// </summary>
        bool UpdateNextAdjacent(int maskIndex, char typedChar, int caretIndex)
        {
            MaskProperties nextProperty = maskedEdit.MaskWrapper[maskIndex + 1];
            if (nextProperty.IsLiteral == true)
            {
                if (!(nextProperty.MaskData.Contains(typedChar.ToString())))
                {
                    if (!nextProperty.IsOptional || !IsMatch(typedChar.ToString(), nextProperty.RegularExpression)) return false;
                }
                UpdateLiteral(caretIndex, nextProperty, typedChar);
                return true;
            }
            else if (nextProperty.IsPromptChar.HasValue && nextProperty.IsPromptChar != false &&
                nextProperty.MaximumRepetition != nextProperty.MaskData.TrimEnd(new char[] { maskedEdit.PromptChar }).Length)
            {
                int appendLenth = 0;
                if (nextProperty.MaximumRepetition > 1 && nextProperty.MaskData.Length < nextProperty.MaximumRepetition)
                    appendLenth = 1;
                return MatchRegExInput(typedChar, nextProperty, caretIndex - appendLenth);
            }
            return false;
        }

        /// <summary>
        /// RegEx: try the slot, then a neighbour at a boundary, then, for an optional slot,
        /// MatchWithOptional. None: a matching character overwrites the one position and the caret
        /// advances.
        /// </summary>
        bool MatchInput(char typedChar, MaskProperties property, int caretIndex)
        {
            maskedEdit.IsRendered = true;
            if (maskedEdit.MaskType == MaskType.RegEx)
            {
                if (MatchRegExInput(typedChar, property, caretIndex))
                {
                    maskedEdit.IsRendered = false;
                    return true;
                }
                else
                {
                    #region Adjacent Mask update
                    if ((caretIndex > 0 && caretIndex == property.StartIndex) ||
                       (maskedEdit.MaskedText.Length > caretIndex && caretIndex == property.EndIndex + 1))
                        if (MatchAdjacentMaskWrapper(typedChar, property, caretIndex))
                        {
                            maskedEdit.IsRendered = false;
                            return true;
                        }
                    #endregion
                }
                if (property.IsOptional && maskedEdit.MaskType == MaskType.RegEx)
                {
                    // Only one caller path reaches here, and it reports the optional fallback's
                    // result unchanged.
                    bool isMatched = MatchWithOptional(typedChar, caretIndex) ? true : false;
                    maskedEdit.IsRendered = false;
                    return isMatched ? true : false;
                }
                maskedEdit.IsRendered = false;
                return false;
            }
            else
            {
                // A forced case applies before the match, so [A-Z] takes a typed a as A.
                if (property.IsUpperCase != null)
                    typedChar = property.IsUpperCase == true ? typedChar.ToString().ToUpper()[0] : typedChar.ToString().ToLower()[0];
                if (maskedEdit.MaskType == MaskType.None && IsMatch(typedChar.ToString(), property.RegularExpression))
                {
                    property.MaskData = typedChar.ToString();
                    if (maskedEdit.EnablePasswordDelay)
                        maskedEdit.CharPosition = caretIndex;
                    maskedEdit.MaskedText = RewriteText(maskedEdit.MaskedText, caretIndex, 1,
                        maskedEdit.PasswordChar == char.MinValue ? typedChar.ToString() : maskedEdit.PasswordChar.ToString(), true);
                    maskedEdit.IsRendered = false;
                    if (maskedEdit.Text.Length >= caretIndex + 1)
                        maskedEdit.SetSelection(caretIndex + 1);
                    return true;
                }
                maskedEdit.IsRendered = false;
                return false;
            }
        }

        /// <summary>
        /// Used only on empty text: the first variable element, in key order, that is not a group,
        /// matches the character and has room takes it.
        /// </summary>
        private bool MatchWithOptional(char typedChar, int caretIndex)
        {
            foreach (int index in quantifiersCollection.Keys)
            {
                MaskProperties properties = quantifiersCollection[index];
                if (!properties.IsGrouping && (IsMatch(typedChar.ToString(), properties.RegularExpression)) &&
                    (properties.MaskData.Length < properties.MaximumRepetition) && maskedEdit.MaskedText.Length == 0)
                {
                    MatchRegExInput(typedChar, properties, caretIndex);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the RegEx dialect into elements. It supports literals, \d \w \s \D \S \W, sets
        /// copied verbatim, quantifiers applied to the last element, groups, alternation, case
        /// markers and culture symbols. A group becomes an element only when followed by a
        /// quantifier or '|', or when an alternation is open. Otherwise its elements stay inline.
        /// Alternation moves the elements since the group start or the previous '|' into an
        /// alternative.
        /// </summary>
        private void CreateRegExMaskProperties()
        {
            bool? isUpper = null;
            string maskRange = string.Empty;
            bool isEscapeChar = false;
            bool isSetRange = false;
            bool isQuantifierRange = false;
            bool isMinimumSet = false;
            bool isAlternation = false;
            string mask = maskedEdit.Mask;
            List<int> groupIndex = new List<int>();
            int alternationIndex = -1;
            if (maskedEdit.Mask == null) return;
            for (int i = 0; i < mask.Length; i++)
            {
                char maskChar = mask[i];
                MaskProperties maskProperties = new MaskProperties();
                // Inside a set, characters are gathered up to the first ']', which replaces the
                // placeholder pattern of the set's element.
                if (isSetRange)
                {
                    if (maskChar == ']')
                    {
                        maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].RegularExpression = "[" + maskRange + "]";
                        maskRange = string.Empty;
                        isSetRange = false;
                        maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].IsAlphaNumeric = true;
                    }
                    else
                    {
                        maskRange = maskRange + maskChar;
                    }
                    continue;
                }
                else if (isQuantifierRange)
                {
                    // Example: {2,4} sets minimum 2 at ',' and maximum 4 at '}'. {3} sets both to
                    // 3, and {2,} makes the maximum int.MaxValue.
                    if (maskChar == ',' && maskedEdit.MaskWrapper.Count > 0)
                    {
                        isMinimumSet = true;
                        int minQuantifierValue;
                        if (int.TryParse(maskRange.ToString(), out minQuantifierValue))
                        {
                            maskRange = string.Empty;
                            maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MinimumRepetition = minQuantifierValue;
                        }
                    }
                    else if (maskChar == '}' && maskedEdit.MaskWrapper.Count > 0)
                    {
                        if (isMinimumSet)
                        {
                            if (!string.IsNullOrEmpty(maskRange))
                            {
                                int maxQuantifierValue;
                                if (int.TryParse(maskRange.ToString(), out maxQuantifierValue))
                                {
                                    maskRange = string.Empty;
                                    maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition = maxQuantifierValue;
                                }
                            }
                            else
                            {
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition = int.MaxValue;
                            }
                        }
                        else
                        {
                            int minQuantifierValue;
                            if (int.TryParse(maskRange.ToString(), out minQuantifierValue))
                            {
                                maskRange = string.Empty;
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MinimumRepetition = minQuantifierValue;
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition = minQuantifierValue;
                            }
                        }
                        isMinimumSet = false;
                        isQuantifierRange = false;
                    }
                    else
                    {
                        maskRange = maskRange + maskChar;
                    }
                    continue;
                }
                switch (maskChar)
                {
                    case '$':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            maskedEdit.Culture.NumberFormat.CurrencySymbol;
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '(':
                        if (!isEscapeChar)
                        {
                            groupIndex.Add(maskedEdit.MaskWrapper.Count);
                        }
                        else
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.RegularExpression = @"\" + maskChar;
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        break;

                    case ')':
                        int index = i + 1;
                        if (!isEscapeChar)
                        {
                            // A group with a single element is not wrapped; the quantifier then
                            // applies to that element. Example: "(ab)?" becomes one optional group
                            // holding [a, b], while "(a)?" makes a optional.
                            if (alternationIndex != -1 || (groupIndex.Count > 0 && groupIndex[groupIndex.Count - 1] !=
                                maskedEdit.MaskWrapper.Count - 1 && index != mask.Length && (mask[index] == '*' ||
                                mask[index] == '?' || mask[index] == '+' || mask[index] == '{' || mask[index] == '|')))
                            {
                                MaskProperties alternate = new MaskProperties();
                                alternate.GroupCollection = AddAlternation(alternationIndex == -1 ? groupIndex[groupIndex.Count - 1] :
                                    groupIndex.Count == 0 ? alternationIndex : alternationIndex > groupIndex[groupIndex.Count - 1] ? alternationIndex
                                    : groupIndex[groupIndex.Count - 1]);
                                MaskProperties groupedMask;
                                if (maskedEdit.MaskWrapper.Count - 1 >= 0 &&
                                    (alternationIndex == -1 ? false : groupIndex.Count == 0 || alternationIndex > groupIndex[groupIndex.Count - 1]))
                                {
                                    // An alternation element that already exists receives this
                                    // alternative instead of a new group.
                                    groupedMask = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                                }
                                else
                                {
                                    groupedMask = new MaskProperties();
                                    maskedEdit.MaskWrapper.Add(groupedMask);
                                }
                                groupedMask.IsGrouping = true;
                                groupedMask.GroupCollection.Add(alternate);
                                if (alternationIndex != -1 && (groupIndex.Count == 0 || alternationIndex > groupIndex[groupIndex.Count - 1]))
                                {
                                    alternationIndex = -1;
                                    isAlternation = false;
                                }
                            }
                            // Every unescaped ')' pops the innermost open group, whether or not it
                            // became an element.
                            groupIndex.RemoveAt(groupIndex.Count - 1);
                        }
                        else
                        {
                            if (isEscapeChar)
                            {
                                maskProperties.IsLiteral = true;
                                maskProperties.RegularExpression = @"\" + maskChar;
                                maskedEdit.MaskWrapper.Add(maskProperties);
                                isEscapeChar = false;
                            }
                        }
                        break;

                    case '*':
                        if (!isEscapeChar)
                        {
                            if (maskedEdit.MaskWrapper.Count > 0)
                            {
                                // '*' makes the last element optional with zero to unbounded
                                // repetitions.
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].IsOptional = true;
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MinimumRepetition = 0;
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition = int.MaxValue;
                            }
                            else
                            {
                                maskProperties.IsLiteral = true;
                                maskProperties.RegularExpression = maskChar.ToString();
                                maskedEdit.MaskWrapper.Add(maskProperties);
                                isEscapeChar = false;
                            }
                        }
                        else
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.IsEscapeChar = isEscapeChar;
                            maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() : maskedEdit.Culture.NumberFormat.NumberGroupSeparator;
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        // When the mask ends here with an alternation open, the final alternative
                        // is closed into the last element.
                        if (i == mask.Length - 1 && isAlternation)
                        {
                            MaskProperties alternate = new MaskProperties();
                            alternate.GroupCollection = AddAlternation(alternationIndex);
                            if (maskedEdit.MaskWrapper.Count > 0)
                                maskProperties = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                            maskProperties.GroupCollection.Add(alternate);
                            alternationIndex = -1;
                            isAlternation = false;
                        }
                        break;

                    case '+':
                        if (!isEscapeChar)
                        {
                            if (maskedEdit.MaskWrapper.Count > 0)
                            {
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].IsOptional = false;
                                // '+' makes the last element required with one to unbounded
                                // repetitions.
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MinimumRepetition = 1;
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition = int.MaxValue;
                            }
                            else
                            {
                                maskProperties.IsLiteral = true;
                                maskProperties.RegularExpression = maskChar.ToString();
                                maskedEdit.MaskWrapper.Add(maskProperties);
                                isEscapeChar = false;
                            }
                        }
                        else
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.IsEscapeChar = isEscapeChar;
                            maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() : maskedEdit.Culture.NumberFormat.NumberGroupSeparator;
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        if (i == mask.Length - 1 && isAlternation)
                        {
                            MaskProperties alternate = new MaskProperties();
                            alternate.GroupCollection = AddAlternation(alternationIndex);
                            if (maskedEdit.MaskWrapper.Count > 0)
                                maskProperties = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                            maskProperties.GroupCollection.Add(alternate);

                            alternationIndex = -1;
                            isAlternation = false;
                        }
                        break;

                    case '?':
                        if (!isEscapeChar)
                        {
                            if (maskedEdit.MaskWrapper.Count > 0)
                            {
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].IsOptional = true;
                                int minValue = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MinimumRepetition;
                                // '?' makes the last element optional, keeps a minimum above 1 and
                                // otherwise sets it to 0, and keeps a maximum above 1 and
                                // otherwise sets it to 1.
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MinimumRepetition = minValue > 1 ? minValue : 0;
                                int maxValue = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition;
                                maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1].MaximumRepetition = maxValue > 1 ? maxValue : 1;
                            }
                            else
                            {
                                maskProperties.IsLiteral = true;
                                maskProperties.RegularExpression = maskChar.ToString();
                                maskedEdit.MaskWrapper.Add(maskProperties);
                                isEscapeChar = false;
                            }
                        }
                        else
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.IsEscapeChar = isEscapeChar;
                            maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() : maskedEdit.Culture.NumberFormat.NumberGroupSeparator;
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        if (i == mask.Length - 1 && isAlternation)
                        {
                            MaskProperties alternate = new MaskProperties();
                            alternate.GroupCollection = AddAlternation(alternationIndex);
                            if (maskedEdit.MaskWrapper.Count > 0)
                                maskProperties = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                            maskProperties.GroupCollection.Add(alternate);

                            alternationIndex = -1;
                            isAlternation = false;
                        }
                        break;

                    case ',':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() : maskedEdit.Culture.NumberFormat.NumberGroupSeparator;
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case '.':
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        // An escaped dot keeps "\." as its pattern; pattern-based checks strip the
                        // backslash before comparing.
                        maskProperties.RegularExpression = !isEscapeChar ? maskedEdit.Culture.NumberFormat.NumberDecimalSeparator :
                            @"\" + maskChar;
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        isUpper = null;
                        break;

                    case '/': // culture
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            DateTime.Now.ToString("%/", maskedEdit.Culture.DateTimeFormat);
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;

                    case ':': //culture
                        maskProperties.IsLiteral = true;
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.RegularExpression = isEscapeChar ? maskChar.ToString() :
                            DateTime.Now.ToString("%:", maskedEdit.Culture.DateTimeFormat);
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        break;
                    case '<':
                        // Case applies to the next class or set only, since both reset it
                        // afterwards.
                        isUpper = false;
                        break;

                    case '>':
                        isUpper = true;
                        break;

                    //all character class
                    case 'D':
                    case 'S':
                    case 'W':
                    case 'd':
                    case 's':
                    case 'w':
                        // Escaped letters become character-class slots; unescaped ones are
                        // literals of that letter.
                        if (isEscapeChar)
                        {
                            maskProperties.IsPromptChar = true;
                        }
                        else
                        {
                            maskProperties.IsLiteral = true;
                        }
                        maskProperties.IsEscapeChar = isEscapeChar;
                        maskProperties.IsUpperCase = isUpper;
                        maskProperties.RegularExpression = !isEscapeChar ? maskChar.ToString() : @"\" + maskChar;
                        if (maskProperties.IsPromptChar == true)
                        {
                            switch (maskChar)
                            {
                                case 'D':
                                    maskProperties.IsDigitWithSign = true;
                                    break;
                                case 'S':
                                case 's':
                                case 'w':
                                    maskProperties.IsAlphaNumeric = true;
                                    break;
                                case 'd':
                                    maskProperties.IsDigit = true;
                                    break;
                                default:
                                    maskProperties.IsAlphaNumeric = true;
                                    break;
                            }
                        }
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        isUpper = null;
                        if (i == mask.Length - 1 && isAlternation)
                        {
                            MaskProperties alternate = new MaskProperties();
                            alternate.GroupCollection = AddAlternation(alternationIndex);
                            if (maskedEdit.MaskWrapper.Count > 0)
                                maskProperties = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                            maskProperties.GroupCollection.Add(alternate);
                            alternationIndex = -1;
                            isAlternation = false;
                        }
                        break;

                    case '[':
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.IsEscapeChar = isEscapeChar;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        else
                        {
                            maskProperties.IsPromptChar = true;
                            maskProperties.IsUpperCase = isUpper;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                            isUpper = null;
                            // The pattern is completed when the closing ']' arrives.
                            isSetRange = true;
                        }
                        break;

                    case '\\':
                        if (isEscapeChar)
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.IsEscapeChar = isEscapeChar;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        else
                        {
                            isEscapeChar = true;
                        }
                        break;

                    case '{':
                        if (!isEscapeChar)
                        {
                            isQuantifierRange = true;
                        }
                        else
                        {
                            maskProperties.IsLiteral = true;
                            maskProperties.IsEscapeChar = isEscapeChar;
                            maskProperties.RegularExpression = maskChar.ToString();
                            maskedEdit.MaskWrapper.Add(maskProperties);
                            isEscapeChar = false;
                        }
                        break;

                    // Example "a|b": at '|', element a moves into the first alternative of a new
                    // alternation element E, and the next alternative starts at index 1. At the
                    // end, b moves into E's second alternative.
                    case '|':
                        isAlternation = true;
                        if (maskedEdit.MaskWrapper.Count > 0 && ((i != mask.Length - 1) | isAlternation))
                        {
                            MaskProperties alternate = new MaskProperties();
                            int groupedIndex = alternationIndex != -1 || groupIndex.Count <= 0
                                ? (groupIndex.Count == 0 ? (alternationIndex == -1 ? 0 : alternationIndex) :
                                    (alternationIndex > groupIndex[groupIndex.Count - 1] ? alternationIndex : groupIndex[groupIndex.Count - 1]))
                                : groupIndex[groupIndex.Count - 1];
                            alternate.GroupCollection = AddAlternation(groupedIndex);
                            if (alternationIndex == -1 ? false : (groupIndex.Count == 0 || alternationIndex > groupIndex[groupIndex.Count - 1]))
                                maskProperties = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                            maskProperties.IsGrouping = groupIndex.Count > 0;
                            maskProperties.IsAlternation = true;
                            maskProperties.GroupCollection.Add(alternate);
                            if (!(alternationIndex == -1 ? false : (groupIndex.Count == 0 || alternationIndex > groupIndex[groupIndex.Count - 1])))
                                maskedEdit.MaskWrapper.Add(maskProperties);
                            // The next alternative begins after the current last element.
                            alternationIndex = maskedEdit.MaskWrapper.Count;
                        }
                        break;
                    default: // It's a literal and can't be modified.
                        maskProperties.IsLiteral = true;
                        maskProperties.RegularExpression = maskChar.ToString();
                        maskedEdit.MaskWrapper.Add(maskProperties);
                        isEscapeChar = false;
                        if (i == mask.Length - 1 && isAlternation)
                        {
                            MaskProperties alternate = new MaskProperties();
                            alternate.GroupCollection = AddAlternation(alternationIndex);
                            if (maskedEdit.MaskWrapper.Count > 0)
                                maskProperties = maskedEdit.MaskWrapper[maskedEdit.MaskWrapper.Count - 1];
                            maskProperties.GroupCollection.Add(alternate);
                            alternationIndex = -1;
                            isAlternation = false;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the elements from startIndex to the end out of the wrapper, in order, into a new
        /// collection. A negative index gives an empty one.
        /// </summary>
        private ObservableCollection<MaskProperties> AddAlternation(int startIndex)
        {
            ObservableCollection<MaskProperties> group = new ObservableCollection<MaskProperties>();
            if (startIndex >= 0)
            {
                int count = maskedEdit.MaskWrapper.Count - 1;
                ObservableCollection<MaskProperties> temp = new ObservableCollection<MaskProperties>(maskedEdit.MaskWrapper);
                for (int i = startIndex; i <= count; i++)
                {
                    group.Add(temp[i]);
                    maskedEdit.MaskWrapper.Remove(temp[i]);
                }
            }
            return group;
        }

        /// <summary>
        /// Copies None-mode positions from startIndex up to endIndex. Literals are included only
        /// for IncludeLiteralsAndExcludePrompts. Empty prompt slots are included only for
        /// ExcludeLiteralsAndIncludePrompts. Typed characters are always included.
        /// </summary>
        private string OnTextCutCopy(int startIndex, int endIndex)
        {
            string text = string.Empty;
            if (startIndex >= 0 && endIndex <= maskedEdit.MaskWrapper.Count)
            {
                for (int i = startIndex; i < endIndex; i++)
                {
                    if (maskedEdit.MaskWrapper[i].IsLiteral == true && maskedEdit.CutCopyMaskFormat == MaskFormat.IncludeLiteralsAndExcludePrompts)
                    {
                        text += maskedEdit.MaskWrapper[i].MaskData;
                    }
                    else if (maskedEdit.MaskWrapper[i].IsPromptChar == true)
                    {
                        text += maskedEdit.MaskWrapper[i].MaskData == maskedEdit.PromptChar.ToString() ? maskedEdit.CutCopyMaskFormat == MaskFormat.ExcludeLiteralsAndIncludePrompts ? maskedEdit.MaskWrapper[i].MaskData : string.Empty : maskedEdit.MaskWrapper[i].MaskData;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Same rules as OnTextCutCopy, applied per text position through the element found at each
        /// index.
        /// </summary>
        private string OnRegExCutCopy(int startIndex, int endIndex)
        {
            string text = string.Empty;
            if (startIndex >= 0 && endIndex <= maskedEdit.MaskedText.Length)
            {
                for (int i = startIndex; i < endIndex; i++)
                {
                    MaskProperties property = GetMaskProperty(i, false, false, false);
                    if (property.IsLiteral == true && maskedEdit.CutCopyMaskFormat == MaskFormat.IncludeLiteralsAndExcludePrompts)
                    {
                        text = text + maskedEdit.MaskedText[i];
                    }
                    else if (property.IsPromptChar == true)
                    {
                        text = text + (maskedEdit.MaskedText[i] != maskedEdit.PromptChar ? maskedEdit.MaskedText[i].ToString() : 
                            maskedEdit.CutCopyMaskFormat == MaskFormat.ExcludeLiteralsAndIncludePrompts ? maskedEdit.MaskedText[i].ToString() : string.Empty);
                    }
                }
            }
            return text;
        }
        /// <summary>
        /// Rebuilds the template from top-level literals and prompt slots only. A RegEx slot with
        /// minimum above 1 shows that many prompts, and every other slot shows one.
        /// </summary>
        private void RegenerateDisplayText()
        {
            string displayText = string.Empty;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                if (property.IsLiteral == true)
                {
                    displayText += property.MaskData;
                }
                else if (property.IsPromptChar == true)
                {
                    if (maskedEdit.MaskType == MaskType.RegEx && property.MinimumRepetition > 1)
                    {
                        for (int i = property.MinimumRepetition; i > 0; i--)
                        {
                            displayText += maskedEdit.PromptChar;
                        }
                    }
                    else
                    {
                        displayText += maskedEdit.PromptChar;
                    }
                }
            }
            maskedEdit.DisplayText = displayText;
        }

        /// <summary>
        /// Retries typing in each alternative of a group in turn. For each one, the text is set to
        /// that alternative's empty template, the indexes shift, and the cached data is replayed
        /// through MatchWithMask. The first alternative that accepts it stays. On a failed attempt,
        /// the index shift is reverted and the previous alternative's slots are reset. If none
        /// accepts it, the original alternative, its slots' data and the text are restored, and
        /// an exact-match re-flow is tried when a group precedes the caret.
        /// </summary>
        private bool UpdateGrouping(MaskProperties property, int caretIndex, char typedChar)
        {
            bool match = false;
            int oldSelection = maskedEdit.SelectionStart;
            var oldText = maskedEdit.PreviousText;
            string originalText = maskedEdit.MaskedText;
            isGroupRender = true;
            // A nested group at the caret becomes the group whose alternatives are tried.
            MaskProperties innerProperty = FindInnerGroup(property.GroupCollection[property.CurrentGroupMaskIndex], caretIndex);
            if (innerProperty != null)
            {
                property = innerProperty;
            }
            int currentGroupIndex = property.CurrentGroupMaskIndex;
            int originalGroupIndex = property.CurrentGroupMaskIndex;
            // Width of the active alternative before any change.
            string inputEnteredLength = RetrieveMaskLength(property.GroupCollection[currentGroupIndex]);
            // Saved so a full failure can restore the typed data.
            List<string> originalData = property.GroupCollection[originalGroupIndex].GroupCollection.Select(element => element.MaskData).ToList();
            for (int groupIndex = 0; groupIndex < property.GroupCollection.Count; groupIndex++)
            {
                MaskProperties currentProperty = GetInnerMaskProperty(property, caretIndex, groupIndex, true);
                if (currentProperty != null)
                {
                    // An optional group with nothing typed shows nothing, nor does one that takes no
                    // width in the text, so none of the text is its own.
                    int currentIndex = property.IsOptional && (inputEnteredLength.Trim(maskedEdit.PromptChar).Length == 0 ||
                        !TakesWidthInText(property)) ? 0
                        : RetrieveMaskLength(property.GroupCollection[currentGroupIndex]).Length;
                    int totalLength = RetrieveMaskLength(property.GroupCollection[groupIndex]).Length;
                    if (string.IsNullOrEmpty(currentGroupData))
                    {
                        currentGroupData = GenerateTextForGrouping(property.GroupCollection[currentGroupIndex], typedChar, caretIndex);
                    }
                    string blockData = string.Empty;
                    for (int i = totalLength; i > 0; i--)
                        blockData += maskedEdit.PromptChar;
                    // The group's current slice is replaced by prompts as wide as the alternative
                    // being tried.
                    string maskText = maskedEdit.MaskedText.Remove(property.StartIndex, currentIndex).Insert(property.StartIndex, blockData);
                    maskedEdit.IsRendered = true;
                    int selection = maskedEdit.SelectionStart;
                    maskedEdit.MaskedText = maskText;
                    maskedEdit.SetSelection(selection);
                    maskedEdit.IsRendered = false;
                    // Example: an alternative 2 wide replacing one 3 wide gives -1, so later
                    // elements move one place left.
                    int difference = currentIndex == 0 ? currentGroupData.Length - totalLength : totalLength - inputEnteredLength.Length;
                    if (difference != 0)
                    {
                        property.EndIndex += difference;
                        UpdateAdjacentMaskPeoprtyIndex(difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                    }
                    // The group's text was blanked above, so its slots are emptied too before the
                    // replay; data left in them would be typed twice.
                    ResetGroupMask(property.GroupCollection[groupIndex]);
                    match = UpdateMaskGroup(property, caretIndex, groupIndex);
                    if (match)
                    {
                        isGroupRender = false;
                        currentGroupData = string.Empty;
                        if (oldSelection != caretIndex)
                            oldSelection = caretIndex;
                        // On success the caret ends after the typed character.
                        maskedEdit.SetSelection(oldSelection + 1);
                        if (property.CurrentGroupMaskIndex != originalGroupIndex)
                        {
                            ResetGroupMask(property.GroupCollection[currentGroupIndex]);
                        }
                        return true;
                    }
                    else
                    {
                        if (property.CurrentGroupMaskIndex != originalGroupIndex)
                        {
                            ResetGroupMask(property.GroupCollection[property.CurrentGroupMaskIndex]);
                        }
                        if (difference != 0)
                        {
                            property.EndIndex -= difference;
                            UpdateAdjacentMaskPeoprtyIndex(-difference, maskedEdit.MaskWrapper.IndexOf(property) + 1);
                        }
                        currentGroupIndex = groupIndex;
                    }
                }
            }
            isGroupRender = false;
            currentGroupData = string.Empty;
            if (match)
                return false;
            property.CurrentGroupMaskIndex = originalGroupIndex;
            for (int index = 0; index < originalData.Count; index++)
                property.GroupCollection[originalGroupIndex].GroupCollection[index].MaskData = originalData[index];
            maskedEdit.MaskedText = originalText;
            maskedEdit.SetSelection(oldSelection);
            maskedEdit.PreviousText = oldText;
            return HasPrevElementGroup(caretIndex) && FindExactMatch(caretIndex, typedChar,
                maskedEdit.MaskWrapper.IndexOf(property));
        }

        /// <summary>
        /// Makes alternative currentGroupIndex active, puts the caret at the group start and
        /// replays the cached data through MatchWithMask with literals accepted. It stops at the
        /// first rejected character. checkMaximum is on only during the replay.
        /// </summary>
        private bool UpdateMaskGroup(MaskProperties property, int caretIndex, int currentGroupIndex)
        {
            bool isMatched = false;
            maskedEdit.SetSelection(property.StartIndex);
            canRetrieveInnerElement = true;
            property.CurrentGroupMaskIndex = currentGroupIndex;
            innerGroupIndex = currentGroupIndex;
            checkMaximum = true;
            string data = currentGroupData;
            foreach (char typedChar in data)
            {
                isMatched = MatchWithMask(typedChar, true, true);
                if (!isMatched) break;
                ++caretIndex;
            }
            checkMaximum = false;
            return isMatched;
        }

        /// <summary>
        /// Lays out every alternative from startIndex. It returns the smallest end index and
        /// reports which alternative has it, so the shortest alternative is initially active. On a
        /// tie the earlier alternative stays.
        /// </summary>
        int FindEndIndex(ObservableCollection<MaskProperties> groupCollection, int startIndex, ref int currentMaskIndex, bool isAlternation = false)
        {
            int maxIndex = -1;
            int minIndex = -1;
            MaskProperties minInnerProperty = null;
            foreach (MaskProperties innerProperty in groupCollection)
            {
                int endIndex = UpdateIndexAndMaskDataForGroup(innerProperty, startIndex, isAlternation);
                if (maxIndex == -1)
                {
                    maxIndex = endIndex;
                    minIndex = endIndex;
                    minInnerProperty = innerProperty;
                }
                else if (endIndex > maxIndex)
                    maxIndex = endIndex;
                else if (endIndex < minIndex)
                {
                    minIndex = endIndex;
                    minInnerProperty = innerProperty;
                }
            }
            currentMaskIndex = groupCollection.IndexOf(minInnerProperty);
            return minIndex;
        }

        /// <summary>
        /// Lays out one alternative's slots consecutively from startIndex and appends their initial
        /// MaskData. Slots get prompts up to their minimum, and literals get their character, or a
        /// prompt inside an alternation. Nested groups are laid out recursively. It appends to
        /// MaskData, so it relies on freshly parsed elements.
        /// </summary>
        int UpdateIndexAndMaskDataForGroup(MaskProperties property, int startIndex, bool isAlternation)
        {
            int oldStartIndex = startIndex;
            foreach (MaskProperties innerProperty in property.GroupCollection)
            {
                if (!(innerProperty.IsOptional && maskedEdit.HideOptionalPrompt && maskedEdit.MaskType == MaskType.RegEx
                    && !innerProperty.IsGrouping && !innerProperty.IsAlternation))
                {
                    if (innerProperty.GroupCollection.Count > 0)
                    {
                        int curIndex = -1;
                        oldStartIndex = FindEndIndex(innerProperty.GroupCollection, startIndex, ref curIndex, innerProperty.IsAlternation);
                        innerProperty.CurrentGroupMaskIndex = curIndex;
                    }
                    if (innerProperty.IsPromptChar == true)
                    {
                        if (maskedEdit.MaskType == MaskType.RegEx && innerProperty.MinimumRepetition > 1)
                        {
                            int count = innerProperty.MinimumRepetition;
                            oldStartIndex += count - 1;
                            for (; count > 0; count--)
                            {
                                innerProperty.MaskData = innerProperty.MaskData + maskedEdit.PromptChar;
                            }
                        }
                        else
                        {
                            innerProperty.MaskData = innerProperty.MaskData + maskedEdit.PromptChar;
                        }
                    }
                    else if (innerProperty.IsLiteral == true)
                    {
                        if (isAlternation)
                        {
                            innerProperty.MaskData = innerProperty.MaskData + maskedEdit.PromptChar;
                        }
                        else
                        {
                            innerProperty.MaskData = innerProperty.MaskData + innerProperty.RegularExpression.TrimStart(new char[] { '\\' });
                        }
                    }
                }
                innerProperty.StartIndex = startIndex;
                innerProperty.EndIndex = oldStartIndex;
                int adding = maskedEdit.HideOptionalPrompt && innerProperty.IsOptional && maskedEdit.MaskType == MaskType.RegEx
                    ? oldStartIndex : oldStartIndex + 1;
                oldStartIndex = adding;
                startIndex = adding;
            }
            // An alternative that ends at index 0 returns 0 instead of -1.
            if (oldStartIndex == 0) return oldStartIndex;
            return oldStartIndex - 1;
        }

        /// <summary>
        /// Lays out the whole wrapper from index 0 and produces the prompt template. Each element
        /// gets its span and initial MaskData. Variable RegEx elements are recorded in
        /// quantifiersCollection. A required slot with minimum 3 spans three indexes, such as 0..2,
        /// and the next element starts at 3. Optional slots hidden by HideOptionalPrompt, slots with
        /// minimum 0, and optional groups take no width.
        /// </summary>
        private string GenerateDisplayText()
        {
            string generatedText = string.Empty;
            int startIndex = 0;
            int BackedEndIndex = 0;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                if (!(property.IsOptional && maskedEdit.HideOptionalPrompt && maskedEdit.MaskType == MaskType.RegEx &&
                    !property.IsGrouping && !property.IsAlternation))
                {
                    if (property.IsGrouping || property.IsAlternation)
                    {
                        if (property.GroupCollection.Count > 0)
                        {
                            int propIndex = -1;
                            // A required group shows its shortest alternative in the template.
                            if (!property.IsOptional)
                            {
                                BackedEndIndex = FindEndIndex(property.GroupCollection, startIndex, ref propIndex, property.IsAlternation);
                                property.StartIndex = startIndex;
                                property.EndIndex = BackedEndIndex;
                                property.CurrentGroupMaskIndex = propIndex;
                                MaskProperties currentMask = property.GroupCollection[propIndex];
                                generatedText += GenerateGroupingDisplayText(currentMask);
                            }
                            else
                            {
                                // An optional group is laid out but takes no width; its end equals
                                // its start.
                                FindEndIndex(property.GroupCollection, startIndex, ref propIndex, property.IsAlternation);
                                property.StartIndex = startIndex;
                                property.EndIndex = BackedEndIndex;
                                property.CurrentGroupMaskIndex = propIndex;
                            }
                        }
                    }
                    if (property.IsPromptChar == true)
                    {
                        if (maskedEdit.MaskType == MaskType.RegEx && property.MinimumRepetition > 1)
                        {
                            int i = property.MinimumRepetition;
                            // Example: minimum 3 at index 0 spans 0..2, and the next element
                            // starts at 3.
                            BackedEndIndex += i - 1;
                            for (; i > 0; i--)
                            {
                                property.MaskData = property.MaskData + maskedEdit.PromptChar;
                            }
                        }
                        else if (property.MinimumRepetition == 1)
                        {
                            property.MaskData = property.MaskData + maskedEdit.PromptChar;
                        }
                        else
                        {
                            // A prompt slot with minimum 0 is marked optional and gets no prompt
                            // in the template, so it takes no width.
                            property.IsOptional = true;
                        }
                    }
                    else if (property.IsLiteral == true)
                    {
                        property.MaskData += property.RegularExpression.TrimStart(new char[] { '\\' });
                    }
                }
                if (maskedEdit.MaskType == MaskType.RegEx)
                {
                    if (property.MaximumRepetition > 1 || property.IsOptional)
                    {
                        if (!quantifiersCollection.ContainsKey(maskedEdit.MaskWrapper.IndexOf(property)))
                            quantifiersCollection.Add(maskedEdit.MaskWrapper.IndexOf(property), property);
                    }
                }
                // Groups already received their spans above.
                if (!property.IsGrouping)
                {
                    property.StartIndex = startIndex;
                    property.EndIndex = BackedEndIndex;
                    generatedText += property.MaskData;
                }
                int adding = TakesNoWidth(property) ? BackedEndIndex : BackedEndIndex + 1;
                BackedEndIndex = adding;
                startIndex = adding;
            }
            return generatedText;
        }

        /// <summary>
        /// An optional RegEx element that the layout gives no index of its own: any with
        /// HideOptionalPrompt, otherwise a slot with minimum 0 or a group.
        /// </summary>
        private bool TakesNoWidth(MaskProperties property)
        {
            return (maskedEdit.HideOptionalPrompt || property.IsPromptChar == true && property.MinimumRepetition == 0 || property.IsGrouping) &&
                property.IsOptional && maskedEdit.MaskType == MaskType.RegEx;
        }

        /// <summary>
        /// Same layout as GenerateDisplayText, without producing text; the two must assign spans
        /// the same way.
        /// </summary>
        private void UpdateMaskWrapper()
        {
            int startIndex = 0;
            int BackedEndIndex = 0;
            foreach (MaskProperties property in maskedEdit.MaskWrapper)
            {
                if (!(property.IsOptional && maskedEdit.HideOptionalPrompt && maskedEdit.MaskType == MaskType.RegEx &&
                    !property.IsGrouping && !property.IsAlternation))
                {
                    if (property.IsGrouping || property.IsAlternation)
                    {
                        if (property.GroupCollection.Count > 0)
                        {
                            int propIndex = -1;
                            if (!property.IsOptional)
                            {
                                BackedEndIndex = FindEndIndex(property.GroupCollection, startIndex, ref propIndex, property.IsAlternation);
                                property.StartIndex = startIndex;
                                property.EndIndex = BackedEndIndex;
                                property.CurrentGroupMaskIndex = propIndex;
                            }
                            else
                            {
                                FindEndIndex(property.GroupCollection, startIndex, ref propIndex, property.IsAlternation);
                                property.StartIndex = startIndex;
                                property.EndIndex = BackedEndIndex;
                                property.CurrentGroupMaskIndex = propIndex;
                            }
                        }
                    }
                    if (property.IsPromptChar == true)
                    {
                        if (maskedEdit.MaskType == MaskType.RegEx && property.MinimumRepetition > 1)
                        {
                            int i = property.MinimumRepetition;
                            BackedEndIndex += i - 1;
                            for (; i > 0; i--)
                            {
                                property.MaskData = property.MaskData + maskedEdit.PromptChar;
                            }
                        }
                        else if (property.MinimumRepetition == 1)
                        {
                            property.MaskData = property.MaskData + maskedEdit.PromptChar;
                        }
                        else
                        {
                            property.IsOptional = true;
                        }
                    }
                    else if (property.IsLiteral == true)
                    {
                        property.MaskData += property.RegularExpression.TrimStart(new char[] { '\\' });
                    }
                }
                if (maskedEdit.MaskType == MaskType.RegEx)
                {
                    if (property.MaximumRepetition > 1 || property.IsOptional)
                    {
                        if (!quantifiersCollection.ContainsKey(maskedEdit.MaskWrapper.IndexOf(property)))
                            quantifiersCollection.Add(maskedEdit.MaskWrapper.IndexOf(property), property);
                    }
                }
                if (!property.IsGrouping)
                {
                    property.StartIndex = startIndex;
                    property.EndIndex = BackedEndIndex;
                }
                int adding = TakesNoWidth(property) ? BackedEndIndex : BackedEndIndex + 1;
                BackedEndIndex = adding;
                startIndex = adding;
            }
        }

        /// <summary>
        /// Template text of an alternative's required slots, recursing into nested groups' active
        /// alternatives.
        /// </summary>
        string GenerateGroupingDisplayText(MaskProperties currentProp)
        {
            string maskText = string.Empty;
            foreach (MaskProperties property in currentProp.GroupCollection)
            {
                if (!property.IsOptional)
                {
                    if (property.GroupCollection.Count > 0)
                    {
                        maskText += GenerateGroupingDisplayText(property.GroupCollection[property.CurrentGroupMaskIndex]);
                        continue;
                    }
                    else
                    {
                        if (property.IsLiteral == true)
                        {
                            maskText += property.MaskData.TrimStart(new char[] { '\\' });
                            continue;
                        }
                        maskText += property.MaskData;
                    }
                }
            }
            return maskText;
        }

        /// <summary>
        /// Dispatches on MaskType: None uses the per-character parser, any other type the RegEx
        /// parser.
        /// </summary>
        private void GenerateWrapper()
        {
            if (maskedEdit.MaskType == MaskType.None)
            {
                CreateTextMaskProperties();
                return;
            }
            CreateRegExMaskProperties();
        }

        /// <summary>
        /// Text for switching password mode on (isPassword true) or off. With a mask, typed
        /// characters in prompt slots become PasswordChar, or stay real when switching off. Without
        /// a mask, the text is built from OriginalPasswordValue. A group that AddsGroupSlots adds
        /// the slots of its active alternative, which hold its typed data.
        /// </summary>
        private string GenerateTextForPassword(bool isPassword, IEnumerable<MaskProperties> elements = null)
        {
            string text = string.Empty;
            if (!string.IsNullOrEmpty(maskedEdit.Mask))
            {
                foreach (MaskProperties property in elements ?? maskedEdit.MaskWrapper)
                {
                    if (AddsGroupSlots(property))
                        text += GenerateTextForPassword(isPassword, property.GroupCollection[property.CurrentGroupMaskIndex].GroupCollection);
                    if (property.IsPromptChar == true && isPassword)
                    {
                        for (int maskIndex = 0; maskIndex < property.MaskData.Length; maskIndex++)
                        {
                            text += property.MaskData[maskIndex] != maskedEdit.PromptChar ? maskedEdit.PasswordChar.ToString() :
                                property.MaskData[maskIndex].ToString();
                        }
                    }
                    else
                        text += property.MaskData;
                }
            }
            else
            {
                if (isPassword)
                {
                    for (int maskIndex = 0; maskIndex < maskedEdit.OriginalPasswordValue.Length; maskIndex++)
                    {
                        text += maskedEdit.PasswordChar;
                    }
                }
                else
                {
                    text = maskedEdit.OriginalPasswordValue;
                }
            }
            return text;
        }

        /// <summary>
        /// A required group, or an optional group that the text shows. An untyped optional group
        /// takes no width, so it adds nothing, though it may hold its literals.
        /// </summary>
        private bool AddsGroupSlots(MaskProperties property)
        {
            return property.GroupCollection.Count > 0 && (!property.IsOptional || TakesWidthInText(property));
        }

        /// <summary>
        /// An element inside a group, which GenerateMaskText always renders, or one that starts
        /// before the next element, or before the end of the text when it is the last.
        /// </summary>
        private bool TakesWidthInText(MaskProperties property)
        {
            int next = maskedEdit.MaskWrapper.IndexOf(property) + 1;
            return next == 0 || property.StartIndex <
                (next < maskedEdit.MaskWrapper.Count ? maskedEdit.MaskWrapper[next].StartIndex : maskedEdit.MaskedText.Length);
        }

        /// <summary>
        /// Replaces the previous prompt in prompt slots, and in literals equal to it, recursing
        /// into every alternative.
        /// </summary>
        private void UpdatePromptChar(MaskProperties property, char prevValue)
        {
            if (property.IsPromptChar == true && property.MaskData.Contains(prevValue.ToString()))
            {
                property.MaskData = property.MaskData.Replace(prevValue, maskedEdit.PromptChar);
            }
            else if (property.IsLiteral == true && property.MaskData == prevValue.ToString())
            {
                property.MaskData = property.MaskData.Replace(prevValue, maskedEdit.PromptChar);
            }
            if (property.GroupCollection.Count > 0)
            {
                foreach (MaskProperties groupProperty in property.GroupCollection)
                {
                    UpdatePromptChar(groupProperty, prevValue);
                }
            }
        }

        /// <summary>
        /// Value text with literals and typed characters but no prompts, read from MaskData and a
        /// group's active alternative, so in password mode it holds real characters. Without a mask
        /// it returns OriginalPasswordValue.
        /// </summary>
        private string GetValueString()
        {
            string formattedValue = string.Empty;
            if (!string.IsNullOrEmpty(maskedEdit.Mask))
            {
                foreach (MaskProperties property in maskedEdit.MaskWrapper)
                {
                    if (property.IsLiteral == true)
                    {
                        formattedValue += property.MaskData;
                    }
                    else if (property.IsPromptChar == true)
                    {
                        formattedValue += property.MaskData.Replace(maskedEdit.PromptChar.ToString(), string.Empty);
                    }
                    else if (AddsGroupSlots(property))
                    {
                        formattedValue += GenerateTextForPassword(false, property.GroupCollection[property.CurrentGroupMaskIndex].GroupCollection)
                            .Replace(maskedEdit.PromptChar.ToString(), string.Empty);
                    }
                }
            }
            else
            {
                formattedValue = maskedEdit.OriginalPasswordValue;
            }
            return formattedValue;
        }
        #endregion
        #endregion
    }
}
