/*
 * Carries a mutation's success flag, message and an optional backup path.
 */
namespace ContextMenuManager.Services;

public sealed record MutationResult(bool Success, string Message, string? BackupPath = null);
