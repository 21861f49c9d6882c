using System;
using System.ComponentModel;
using UIKit;

namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// TextBox frame with mask scheme renderer concrete implementation
    /// </summary>
    public class MaskedEditorFrameWithMaskedEditBinding : BindingController<MaskedEdit, MaskedEditorFrame>
    {
        /// <summary>
        /// Event hooks are attached before the initial pushes, so the first UpdateText already runs
        /// with ValueChanged wired; View_ValueChanged's equality check keeps that from writing the
        /// same text back into Frame.
        /// </summary>
        protected override void Bind()
        {
            // UI frame / frame -> native control / renderer 
            // 1) Frame properties has changed in code or blindly(deep) and need to be apply to renderer / native control...
            Frame.PropertyChanged += OnFramePropertyChanged;
            // Native control -> UI frame / frame
            // 2) Native property user changed in ui and need to be apply in code...
            View.ValueChanged += View_ValueChanged;
            View.EditingDidBegin += OnEditingDidBegin;
            View.EditingDidEnd += OnEditingDidEnd;
            UpdateText();
            // A null hint is skipped at bind time so the view keeps its own placeholder; later
            // DisplayHint changes are pushed even when null.
            if (Frame.DisplayHint != null)
                UpdateHint();
            // Assigned as a delegate rather than an event, so it replaces any earlier ShouldReturn
            // handler; Unbind clears it.
            View.ShouldReturn = OnViewShouldReturn;
            UpdateKeyboardType();
            UpdateKeyboardReturnKey();
            // Mask type and format are pushed before the mask itself, and the prompt character
            // last, so the mask is set with its settings already in place.
            UpdateMaskType();
            UpdateMaskFormat();
            UpdateMask();
            UpdatePromptChar();
            if (Frame.DoneToolbarRequired)
                UpdateDoneToolbar();
        }

        /// <summary>
        /// UnBind events of code and native view each other,after frame deactivated and hidden or destroyed...
        /// </summary>
        protected override void Unbind()
        {
            // Unbind events frame -> control
            Frame.PropertyChanged -= OnFramePropertyChanged;
            // Unbind events control -> frame
            View.EditingDidBegin -= OnEditingDidBegin;
            View.EditingDidEnd -= OnEditingDidEnd;
            View.ValueChanged -= View_ValueChanged;
            View.ShouldReturn = null;
            base.Unbind();
        }

        /// <summary>
        /// The editor action is always requested, even for None; returning false for None only
        /// tells UIKit not to run its default return behaviour.
        /// </summary>
        private bool OnViewShouldReturn(UITextField textField)
        {
            Frame.RequestEditorAction(Frame.ReturnKeyType);
            if (Frame.ReturnKeyType == EditorRequestType.None)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Configure keyboard return key
        /// </summary>
        private void UpdateKeyboardReturnKey()
        {
            // Go maps to Continue, and any value not listed leaves the previous return key
            // unchanged.
            switch (Frame.ReturnKeyType)
            {
                case EditorRequestType.None:
                    View.ReturnKeyType = UIReturnKeyType.Default;
                    break;
                case EditorRequestType.Next:
                    View.ReturnKeyType = UIReturnKeyType.Next;
                    break;
                case EditorRequestType.Go:
                    View.ReturnKeyType = UIReturnKeyType.Continue;
                    break;
                case EditorRequestType.Search:
                    View.ReturnKeyType = UIReturnKeyType.Search;
                    break;
                case EditorRequestType.Send:
                    View.ReturnKeyType = UIReturnKeyType.Send;
                    break;
                case EditorRequestType.Done:
                    View.ReturnKeyType = UIReturnKeyType.Done;
                    break;
            }
        }

        /// <summary>
        /// Set up keyboard type and secure text entry 
        /// </summary>
        private void UpdateKeyboardType()
        {
            // Secure entry is reset first so switching away from Password turns it off; only the
            // Password case turns it back on.
            View.SecureTextEntry = false;
            View.ControlInputType = Frame.InputType;
            switch (Frame.InputType)
            {
                case InputType.Default:
                    View.KeyboardType = UIKeyboardType.Default;
                    break;
                case InputType.Email:
                    View.KeyboardType = UIKeyboardType.EmailAddress;
                    break;
                case InputType.Phone:
                    View.KeyboardType = UIKeyboardType.PhonePad;
                    break;
                case InputType.Number:
                    View.KeyboardType = UIKeyboardType.DecimalPad;
                    break;
                case InputType.Password:
                    View.KeyboardType = UIKeyboardType.Default;
                    View.SecureTextEntry = true;
                    break;
            }
        }

        /// <summary>
        /// Update/configure whether the keyboard should show a "Done" button in the toolbar.
        /// </summary>
        private void UpdateDoneToolbar()
        {
            if (Frame.DoneToolbarRequired)
            {
                // The button label is chosen when the bar is built, so a return key change must
                // rebuild the bar, which the ReturnKeyType handler does.
                AddDoneToolbar(View, () => Frame.RequestEditorAction(Frame.ReturnKeyType), Frame.DoneToolbarButtonName);
                return;
            }
            // remove the toolbar
            else
            {
                RemoveDoneToolbar(View);
            }
        }

        /// <summary>
        /// Call when some frame property changed on code or blindly in disposition...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnFramePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Active is handled like Text and re-pushes Frame.Text into the view, since focus
            // changes set Active from this class.
            if (args.PropertyName == "Text")
            {
                UpdateText();
                return;
            }
            if (args.PropertyName == "DisplayHint")
            {
                UpdateHint();
                return;
            }
            if (args.PropertyName == "Active")
            {
                UpdateText();
                return;
            }
            if (args.PropertyName == "InputType")
            {
                UpdateKeyboardType();
                return;
            }
            if (args.PropertyName == "ReturnKeyType")
            {
                UpdateKeyboardReturnKey();
                UpdateDoneToolbar();
                return;
            }
            // There is no return here, so these names fall through the remaining checks, which
            // match none of them.
            if (args.PropertyName == "DoneToolbarRequired" ||
                args.PropertyName == "DoneToolbarButtonName")
            {
                UpdateDoneToolbar();
            }
            if (args.PropertyName == "Mask")
            {
                UpdateMask();
                return;
            }
            if (args.PropertyName == "MaskType")
            {
                UpdateMaskType();
                return;
            }
            if (args.PropertyName == "MaskFormat")
            {
                UpdateMaskFormat();
                return;
            }
            if (args.PropertyName == "PromptChar")
            {
                UpdatePromptChar();
            }
        }

        /// <summary>
        /// Update UI caption from frame text property...
        /// </summary>
        private void UpdateText()
        {
            View.Value = Frame.Text;
        }

        /// <summary>
        /// Show / hide minors hint...
        /// </summary>
        private void UpdateHint()
        {
            View.Placeholder = Frame.DisplayHint;
        }

        /// <summary>
        /// View textbox receives focus...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnEditingDidBegin(object sender, EventArgs e)
        {
            Frame.Active = true;
        }

        /// <summary>
        /// When view textbox lost focus or user finished editing texbox...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnEditingDidEnd(object sender, EventArgs e)
        {
            Frame.Active = false;
        }

        /// <summary>
        /// Called when the view successfully changed the value in the component.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void View_ValueChanged(object sender, ValueChangedEventArgs eventArgs)
        {
            // Skipping equal text avoids a Text change notification that would push the same value
            // back through UpdateText.
            if (Frame.Text == View.Value)
            {
                return;
            }
            Frame.Text = View.Value;
        }

        /// <summary>
        /// Update the mask property...
        /// </summary>
        private void UpdateMask()
        {
            this.View.Mask = Frame.Mask;
        }

        /// <summary>
        /// Update the mask type value...
        /// </summary>
        private void UpdateMaskType()
        {
            this.View.MaskType = Frame.MaskType;
        }

        /// <summary>
        ///Update the mask format(IncludeLiterals, ExcludePromptChar)...
        /// </summary>
        private void UpdateMaskFormat()
        {
            this.View.ValueMaskFormat = Frame.MaskFormat;
        }

        /// <summary>
        /// Update the prompt char value...
        /// </summary>
        private void UpdatePromptChar()
        {
            // A null prompt character leaves the view's current one in place instead of clearing
            // it.
            if (!Frame.PromptChar.HasValue)
                return;
            this.View.PromptChar = Frame.PromptChar.Value;
        }

        /// <summary>
        /// Add "Done" toolbar above keyboard
        /// </summary>
        private void AddDoneToolbar(UITextField textField, Action onDone = null, string doneButtonText = null)
        {
            // fallback: просто убрать клавиатуру
            if (onDone == null)
                onDone = () => textField.ResignFirstResponder();

            // Each call builds a new toolbar and replaces any existing accessory view, so repeated
            // updates never stack bars.
            var toolbar = new UIToolbar();
            toolbar.BarStyle = UIBarStyle.Default;

            toolbar.Items = new UIBarButtonItem[]
            {
                new UIBarButtonItem(UIBarButtonSystemItem.FlexibleSpace),
                new UIBarButtonItem(
                    doneButtonText ??  (textField.ReturnKeyType != UIReturnKeyType.Default ? textField.ReturnKeyType.ToString() : "Готово"),
                    UIBarButtonItemStyle.Done,
                    (s, e) => onDone?.Invoke()
                )
            };

            // SizeToFit gives the toolbar its height before it is set as the accessory view.
            toolbar.SizeToFit();
            textField.InputAccessoryView = toolbar;
            // Reloading makes a keyboard that is already showing pick up the change at once.
            textField.ReloadInputViews();
        }
        
        /// <summary>
        /// Remove done toolbar...
        /// </summary>
        /// <param name="textField"></param>
        private void RemoveDoneToolbar(UITextField textField)
        {
            // Returning early when there is no bar avoids reloading input views for nothing.
            if (textField.InputAccessoryView == null)
                return;

            textField.InputAccessoryView = null;
            textField.ReloadInputViews();
        }
    }
}
