namespace MelmeVel.App.ViewModels.Tree;

/// <summary>
/// What a node of the object tree stands for. Connection, Database and Folder nodes load children lazily;
/// Placeholder is the "loading" or error child shown in their place.
/// </summary>
public enum TreeNodeKind
{
    Connection,
    Folder,
    Database,
    Table,
    View,
    Procedure,
    Function,
    Trigger,
    Event,
    Placeholder
}
