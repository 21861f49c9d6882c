using SolmeTix;
using UIKit;
using Xunit;

// The stand-in pasteboard is shared by the whole process, as UIKit's general pasteboard is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeTix.MaskedEdit.Tests
{
    /// <summary>
    /// Does the host's part: loads the module, attaches a controller from its batch to a frame and
    /// a field, and types on the stand-in keyboard.
    /// </summary>
    static class Host
    {
        public static MaskedEditorFrameWithMaskedEditBinding Attach(MaskedEdit field, MaskedEditorFrame frame)
        {
            var batch = new CompositionBatch();
            new MaskedEditorModule().RegisterServices(batch);
            var controller = batch.GetController<MaskedEditorFrameWithMaskedEditBinding>();
            controller.Attach(field, frame);
            return controller;
        }

        /// <summary>
        /// An attached, focused field with the mask set through its frame.
        /// </summary>
        public static MaskedEdit Field(string mask, MaskType maskType = MaskType.None, MaskFormat format = MaskFormat.ExcludePromptAndLiterals)
        {
            var field = new MaskedEdit();
            Attach(field, new MaskedEditorFrame { Mask = mask, MaskType = maskType, MaskFormat = format });
            field.BecomeFirstResponder();
            return field;
        }

        /// <summary>
        /// Each character is a key; '\b' is the backspace key.
        /// </summary>
        public static void Type(this UITextField field, string keys)
        {
            foreach (char key in keys)
            {
                if (key == '\b')
                    field.DeleteBackward();
                else
                    field.InsertText(key.ToString());
            }
        }

        public static void Select(this UITextField field, int start, int end)
        {
            field.SelectedTextRange = field.GetTextRange(field.GetPosition(field.BeginningOfDocument, start),
                field.GetPosition(field.BeginningOfDocument, end));
        }

        public static int Caret(this UITextField field)
            => (int)field.GetOffsetFromPosition(field.BeginningOfDocument, field.SelectedTextRange.Start);
    }
}
