/*
 * Immutable interaction states: a start point, or a start point plus starting rectangle.
 */
using Avalonia;

namespace RefDrop.Views;

internal abstract record Interaction;

internal sealed record DrawingInteraction(Point Origin) : Interaction;

internal sealed record MovingInteraction(Point Origin, Rect Initial) : Interaction;
