/*
 * Holds the settings and text of one masked editor for a binding to watch. Every property setter
 * goes through Set, which stores the value and raises PropertyChanged under the property's name
 * only when the value differs. RequestEditorAction passes a requested editor action on to
 * EditorActionRequested subscribers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolmeTix.MaskedEdit
{
    /// <summary>
    /// The cross-platform frame of a masked editor. Each property raises PropertyChanged under its
    /// own name when its value changes.
    /// </summary>
    public class MaskedEditorFrame : INotifyPropertyChanged
    {
        string text;
        string displayHint;
        bool active;
        InputType inputType;
        EditorRequestType returnKeyType;
        bool doneToolbarRequired;
        string doneToolbarButtonName;
        string mask;
        MaskType maskType;
        MaskFormat maskFormat;
        /// <summary>
        /// Nullable, unlike the field's PromptChar; the binding tests expect a null here to leave
        /// the field's prompt as it was.
        /// </summary>
        char? promptChar;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by RequestEditorAction, for the app to handle.
        /// </summary>
        public event EventHandler<EditorRequestType> EditorActionRequested;

        public string Text { get => text; set => Set(ref text, value); }
        public string DisplayHint { get => displayHint; set => Set(ref displayHint, value); }
        public bool Active { get => active; set => Set(ref active, value); }
        public InputType InputType { get => inputType; set => Set(ref inputType, value); }
        public EditorRequestType ReturnKeyType { get => returnKeyType; set => Set(ref returnKeyType, value); }
        public bool DoneToolbarRequired { get => doneToolbarRequired; set => Set(ref doneToolbarRequired, value); }
        public string DoneToolbarButtonName { get => doneToolbarButtonName; set => Set(ref doneToolbarButtonName, value); }
        public string Mask { get => mask; set => Set(ref mask, value); }
        public MaskType MaskType { get => maskType; set => Set(ref maskType, value); }
        public MaskFormat MaskFormat { get => maskFormat; set => Set(ref maskFormat, value); }
        public char? PromptChar { get => promptChar; set => Set(ref promptChar, value); }

        public void RequestEditorAction(EditorRequestType requestType)
        {
            // With no subscriber the request is dropped, and nothing here checks it against
            // ReturnKeyType.
            EditorActionRequested?.Invoke(this, requestType);
        }

        /// <summary>
        /// CallerMemberName fills propertyName from the calling property, so Mask's setter raises
        /// "Mask".
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer compares strings by content and char? by presence and value, so
            // writing back an equal value raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // The field is stored before the event, so a handler reading the property already sees
            // the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
