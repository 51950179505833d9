/*
 * Carries the key of an associated drawing, or null when none is set.
 */
using System;

namespace NorbeTo.ViewModels.Renderer.Models;

public class DrawingNodePayload
{
    public Guid? DrawingKey { get; set; }
}
