// Does the host's part and no more: loads the module, attaches its controller to a frame and a
// field, and types each line of standard input into the field through the stand-in keyboard.
// Usage: dotnet run --project example -- MASK [None|RegEx]   (a \b character deletes backward)
using System;
using SolmeTix;
using SolmeTix.MaskedEdit;

var batch = new CompositionBatch();
new MaskedEditorModule().RegisterServices(batch);
var controller = batch.GetController<MaskedEditorFrameWithMaskedEditBinding>();
var frame = new MaskedEditorFrame
{
    Mask = args.Length > 0 ? args[0] : null,
    MaskType = args.Length > 1 ? Enum.Parse<MaskType>(args[1], true) : MaskType.None,
};
var field = new MaskedEdit();
controller.Attach(field, frame);
field.BecomeFirstResponder();

string line;
while ((line = Console.ReadLine()) != null)
{
    foreach (char key in line)
    {
        if (key == '\b')
            field.DeleteBackward();
        else
            field.InsertText(key.ToString());
    }
    Console.WriteLine($"field: {field.Text}");
    Console.WriteLine($"frame: {frame.Text}");
}
