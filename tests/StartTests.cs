/*
 * Checks that keys typed into a field attached by the module's controller are filtered by the mask
 * and reach the frame's Text.
 */
using SolmeTix.Trimming;
using Xunit;

namespace SolmeTix.MaskedEdit.Tests
{
    public class StartTests
    {
        [Fact]
        public void KeysTypedThroughTheModulesControllerReachFieldAndFrame()
        {
            var field = new MaskedEdit();
            var frame = new MaskedEditorFrame { Mask = "(000) 000-0000" };
            Host.Attach(field, frame);
            field.BecomeFirstResponder();

            // The 'a' is refused by a digit slot, so the ten digits still fill the mask.
            field.Type("555a1234567");

            Assert.Equal("(555) 123-4567", field.Text);
            Assert.Equal("5551234567", field.Value);
            Assert.Equal(field.Value, frame.Text);
            Assert.Contains(typeof(MaskedEditorFrameWithMaskedEditBinding), ReflectionTypes.Types);
        }
    }
}
