/*
 * Enumerates toast kinds, the two capture phases and where a committed capture can go.
 */
namespace RefDrop.Views;

public enum ToastKind { Info, Success, Warning, Error }

internal enum CapturePhase { Drawing, Ready }

public enum CommitOutput { Default, Clipboard, File, PureRef, Edit }
