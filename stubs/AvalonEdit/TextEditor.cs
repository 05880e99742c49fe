// STAND-IN, not AvalonEdit: the AvalonEdit package (ICSharpCode.AvalonEdit) is not served here, so
// this plain TextBox offers the three members SqlEditorView uses of its TextEditor: Text,
// SelectedText (both inherited from TextBox) and CaretOffset. No highlighting, folding or completion.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit;

/// <summary>Stand-in for AvalonEdit's TextEditor: a multi-line TextBox.</summary>
public class TextEditor : TextBox
{
    public TextEditor()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
    }

    /// <summary>Caret position as a character offset into <see cref="TextBox.Text"/>.</summary>
    public int CaretOffset
    {
        get => CaretIndex;
        set => CaretIndex = value;
    }
}
