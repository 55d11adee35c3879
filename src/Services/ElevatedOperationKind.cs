/*
 * Names the two elevated operations: toggling an item or restoring a snapshot.
 */
namespace ContextMenuManager.Services;

public enum ElevatedOperationKind
{
    Toggle,
    RestoreSnapshot
}
