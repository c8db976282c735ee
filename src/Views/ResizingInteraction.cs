/*
 * Immutable record holding a resize interaction's handle, origin point and initial rectangle.
 */
using Avalonia;

namespace RefDrop.Views;

internal sealed record ResizingInteraction(Handle Which, Point Origin, Rect Initial) : Interaction;
