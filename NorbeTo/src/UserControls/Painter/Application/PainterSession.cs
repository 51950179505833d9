/*
 * Holds the mutable editing state of one painter: selection, ink moves, panning, drawing and
 * adjustment layers, masks, layer pixels, soft brush strokes and their counters, and per-drawing
 * caches. ResetForDrawingSourceSwitch records the new drawing key and clears the per-drawing state
 * when the shown drawing changes. The Try and Begin methods act as guard flags, so a save or a
 * layer preview refresh is scheduled at most once until its flag is cleared. Separately, a static
 * least-recently-used cache shared by every session keeps drawing snapshots by key under one lock
 * and tracks which keys have unsaved changes. It evicts only saved entries once it holds more than
 * twenty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.History.Commands;
namespace NorbeTo.UserControls.Painter.Application
{
    internal sealed class PainterSession
    {
        /// <summary>
        /// This is a soft cap on the shared drawing cache; entries with unsaved changes are never
        /// evicted, so the count can exceed it.
        /// </summary>
        private const int DrawingCacheLimit = 20;
        public ImageItem? SelectedImage { get; set; }
        public StrokeCollection? MovingInkStrokes { get; set; }
        public StrokeCollection? MovingInkStrokesBefore { get; set; }
        public Point? MovingInkLastPoint { get; set; }
        public bool IsMovingInkStroke { get; set; }
        public bool IsMiddlePanning { get; set; }
        public bool IsSavingDrawing { get; set; }
        public Point MiddlePanStartPoint { get; set; }
        public double MiddlePanStartHorizontalOffset { get; set; }
        public double MiddlePanStartVerticalOffset { get; set; }
        public bool LayerPreviewRefreshScheduled { get; set; }
        public BitmapSource? CachedBitmap { get; set; }
        public Uri? CachedUri { get; set; }
        public CancellationTokenSource? LoadCts { get; set; }
        public bool IsSyncingLayerVisibility { get; set; }
        public bool IsSyncingLayerSelection { get; set; }
        public bool IsRebuildingPainterLayers { get; set; }
        public ImageItem? SourceImageItem { get; set; }
        public PainterDrawingLayer? ActiveDrawingLayer { get; set; }
        public string? ActiveMainLayerIdentity { get; set; }
        public NorbeTo.UserControls.Painter.Tools.PainterToolController? ToolController { get; set; }
        public BitmapSource? VisibleDrawingLayersBitmap { get; set; }
        public string? VisibleDrawingLayersBitmapSignature { get; set; }
        public BitmapSource? AnnotationLayerThumbnailPreview { get; set; }
        public string? ActiveDrawingKey { get; set; }
        public bool IsActiveDrawingRestored { get; set; }
        public bool ActiveDrawingSaveScheduled { get; set; }
        public bool ActiveDrawingLayerStrokesNeedSync { get; set; }
        public bool ActiveDrawingLayerPixelsNeedSync { get; set; }
        /// <summary>
        /// Starts true so the first layer rebuild resets the layer UI state, and every drawing
        /// source switch sets it back to true.
        /// </summary>
        public bool ResetLayerUiStateOnNextRebuild { get; set; } = true;
        public StrokeCollection InkPreviewStrokes { get; } = new StrokeCollection();
        public int NextInkStrokeGroupId { get; set; } = 1;
        public double FitViewScale { get; set; } = 1.0;
        public double ViewZoom { get; set; } = 1.0;
        public double PainterDpiX { get; set; } = 96.0;
        public double PainterDpiY { get; set; } = 96.0;
        public HashSet<string> LayersWithMask { get; } = new(StringComparer.Ordinal);
        public int NextDrawingLayerId { get; set; } = 1;
        public List<PainterDrawingLayer> DrawingLayers { get; } = new();
        /// <summary>
        /// This rendered-bitmap cache and the key queue below are cleared together whenever the
        /// drawing source switches.
        /// </summary>
        public Dictionary<string, System.Windows.Media.Imaging.BitmapSource> DrawingLayerRunBitmapCache { get; } = new(StringComparer.Ordinal);
        public Queue<string> DrawingLayerRunBitmapCacheOrder { get; } = new();
        public List<NorbeTo.UserControls.Painter.Adjustments.PainterAdjustmentLayer> AdjustmentLayers { get; } = new();
        /// <summary>
        /// Starts true and is set back to true on a source switch; the Mark methods update it
        /// together with the shared unsaved-key set.
        /// </summary>
        public bool IsActiveDrawingSaved { get; set; } = true;

        /// <summary>
        /// This static lock guards DrawingCache, DrawingCacheUsage and UnsavedDrawingKeys, which
        /// all PainterSession instances share.
        /// </summary>
        private static readonly object DrawingCacheLock = new();
        /// <summary>
        /// Keys compare ignoring case here but ordinally in the per-session dictionaries, so two
        /// drawing keys that differ only by case share one cache entry.
        /// </summary>
        private static readonly Dictionary<string, DrawingCacheEntry> DrawingCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds keys with the most recently used first; each cache entry stores its own node, so
        /// moving or removing a key needs no search.
        /// </summary>
        private static readonly LinkedList<string> DrawingCacheUsage = new();
        /// <summary>
        /// Keys marked unsaved through the Mark methods or CacheDrawing; eviction and
        /// HasUnsavedDrawings check this set alongside each snapshot's own IsSaved flag.
        /// </summary>
        private static readonly HashSet<string> UnsavedDrawingKeys = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, PainterLayerMask> LayerMasks { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, PainterShapeMask> ShapeMasks { get; } = new(StringComparer.Ordinal);
        public PainterLayerItem? ActiveMaskLayer { get; set; }
        public PainterLayerMask? ActiveMask { get; set; }
        public PainterLayerItem? ActiveShapeMaskLayer { get; set; }
        public bool IsLayerMaskDrawing { get; set; }
        public Point LayerMaskLastPoint { get; set; }
        public double LayerMaskDistanceCarry { get; set; }
        public string? ActiveMaskStrokeKey { get; set; }
        public List<BitmapPixelChange> LayerMaskStrokeChanges { get; } = new();
        public System.Windows.Media.Imaging.WriteableBitmap? LayerPixelsBitmap { get; set; }
        public byte[]? LayerPixels { get; set; }
        public int LayerPixelsStride { get; set; }
        public int LayerPixelTilesX { get; set; }
        public HashSet<int> NonEmptyLayerPixelTiles { get; } = new();
        public bool HasLayerPixels { get; set; }
        public bool IsSoftBrushDrawing { get; set; }
        public Point SoftBrushLastPoint { get; set; }
        public double SoftBrushDistanceCarry { get; set; }
        public bool IsSoftBrushAdjusting { get; set; }
        public Point SoftBrushAdjustmentStartPoint { get; set; }
        public System.Windows.Point SoftBrushAdjustmentPreviewCenter { get; set; }
        public double SoftBrushAdjustmentStartSize { get; set; }
        public double SoftBrushAdjustmentStartHardness { get; set; }
        /// <summary>
        /// A drawing source switch does not reset these soft brush stroke counters and tick totals.
        /// </summary>
        public int SoftBrushAdjustmentDebugMoveCount { get; set; }
        public System.Diagnostics.Stopwatch SoftBrushStrokeStopwatch { get; } = new();
        public int SoftBrushStrokeMoveEvents { get; set; }
        public int SoftBrushStrokeStampCount { get; set; }
        public int SoftBrushStrokeFlushCount { get; set; }
        public long SoftBrushStrokeStampTicks { get; set; }
        public long SoftBrushStrokeFlushTicks { get; set; }
        public long SoftBrushStrokeMoveTicks { get; set; }
        public long SoftBrushStrokeDirtyArea { get; set; }
        public long SoftBrushStrokeTouchedPixels { get; set; }
        public long SoftBrushStrokeFlushBytes { get; set; }
        public List<BitmapPixelChange> SoftBrushStrokeChanges { get; } = new();
        public SoftBrushMaskData? SoftBrushMask { get; set; }

        /// <summary>
        /// Takes exactly the same path as ResetForDrawingSourceSwitch.
        /// </summary>
        public void SwitchActiveDrawingKey(string? drawingKey)
        {
            ResetForDrawingSourceSwitch(drawingKey);
        }

        /// <summary>
        /// Marks the new drawing as saved and not yet restored, so BeginSaveActiveDrawing,
        /// TryScheduleActiveDrawingSave and CacheDrawing refuse until a caller sets
        /// IsActiveDrawingRestored. A null key is accepted, and the restore, save and cache methods
        /// then return false or do nothing.
        /// </summary>
        public void ResetForDrawingSourceSwitch(string? drawingKey)
        {
            ActiveDrawingKey = drawingKey;
            IsActiveDrawingSaved = true;
            IsActiveDrawingRestored = false;
            ActiveDrawingSaveScheduled = false;
            ResetLayerUiStateOnNextRebuild = true;

            ResetDrawingState();
            ResetImageState();
            ResetMaskState();
            ResetDrawingCaches();
        }

        /// <summary>
        /// Clears selection, ink move state, all drawing and adjustment layers and the raw layer
        /// pixel buffers, so nothing from the previous drawing stays attached to the new key.
        /// </summary>
        private void ResetDrawingState()
        {
            SelectedImage = null;
            InkPreviewStrokes.Clear();
            MovingInkStrokes = null;
            MovingInkStrokesBefore = null;
            MovingInkLastPoint = null;
            IsMovingInkStroke = false;

            DrawingLayers.Clear();
            AdjustmentLayers.Clear();
            ActiveDrawingLayer = null;
            ActiveMainLayerIdentity = null;
            // Layer ids restart at 1 for each drawing source.
            NextDrawingLayerId = 1;
            ActiveDrawingLayerStrokesNeedSync = false;
            ActiveDrawingLayerPixelsNeedSync = false;
            LayerPixelsBitmap = null;
            LayerPixels = null;
            LayerPixelsStride = 0;
            LayerPixelTilesX = 0;
            NonEmptyLayerPixelTiles.Clear();
            HasLayerPixels = false;
            // Ends any soft brush stroke in progress and empties both pending change lists, so
            // changes from the old drawing are not carried over to the new one.
            IsSoftBrushDrawing = false;
            LayerMaskStrokeChanges.Clear();
            SoftBrushStrokeChanges.Clear();
        }

        private void ResetImageState()
        {
            SourceImageItem = null;
        }

        /// <summary>
        /// Clears every per-layer mask, the active mask selection and the in-progress mask stroke
        /// state.
        /// </summary>
        private void ResetMaskState()
        {
            LayersWithMask.Clear();
            LayerMasks.Clear();
            ShapeMasks.Clear();
            ActiveMaskLayer = null;
            ActiveMask = null;
            ActiveShapeMaskLayer = null;
            IsLayerMaskDrawing = false;
            LayerMaskDistanceCarry = 0.0;
            ActiveMaskStrokeKey = null;
            SoftBrushMask = null;
        }

        /// <summary>
        /// Drops every bitmap built from the previous drawing's layers, together with the signature
        /// recorded for the composited bitmap.
        /// </summary>
        private void ResetDrawingCaches()
        {
            VisibleDrawingLayersBitmap = null;
            VisibleDrawingLayersBitmapSignature = null;
            DrawingLayerRunBitmapCache.Clear();
            DrawingLayerRunBitmapCacheOrder.Clear();
            AnnotationLayerThumbnailPreview = null;
        }

        /// <summary>
        /// Needs both a drawing key and a painter surface; IsActiveDrawingRestored is not checked
        /// here.
        /// </summary>
        public bool CanRestoreActiveDrawing(bool hasPainterSurface)
        {
            return ActiveDrawingKey is not null && hasPainterSurface;
        }

        /// <summary>
        /// Looks up the active key in the shared cache, and a hit also moves that key to the most
        /// recently used position.
        /// </summary>
        public bool TryGetActiveCachedDrawing(bool hasPainterSurface, out PainterSnapshot? snapshot)
        {
            if (!CanRestoreActiveDrawing(hasPainterSurface))
            {
                snapshot = null;
                return false;
            }

            return TryGetCachedDrawing(ActiveDrawingKey!, out snapshot);
        }

        /// <summary>
        /// Clears the scheduled flag before checking, so even a refused save lets the next
        /// TryScheduleActiveDrawingSave succeed.
        /// </summary>
        public bool BeginSaveActiveDrawing(bool hasPainterSurface)
        {
            ActiveDrawingSaveScheduled = false;
            return IsActiveDrawingRestored && ActiveDrawingKey is not null && hasPainterSurface;
        }

        /// <summary>
        /// Returns true only on the first call until BeginSaveActiveDrawing clears the flag, so
        /// three edits in a row yield true, false, false.
        /// </summary>
        public bool TryScheduleActiveDrawingSave(bool hasPainterSurface)
        {
            if (ActiveDrawingSaveScheduled || !IsActiveDrawingRestored || ActiveDrawingKey is null || !hasPainterSurface)
            {
                return false;
            }

            ActiveDrawingSaveScheduled = true;
            return true;
        }

        /// <summary>
        /// Works as the same once-only guard; nothing in this class, including a source switch,
        /// sets LayerPreviewRefreshScheduled back to false.
        /// </summary>
        public bool TryScheduleLayerPreviewRefresh()
        {
            if (LayerPreviewRefreshScheduled)
            {
                return false;
            }

            LayerPreviewRefreshScheduled = true;
            return true;
        }

        /// <summary>
        /// Stores the snapshot under the active key, replacing any earlier entry and putting that
        /// key at the front of the usage list. Nothing is stored until the active drawing has been
        /// restored.
        /// </summary>
        public void CacheDrawing(PainterSnapshot snapshot)
        {
            if (!IsActiveDrawingRestored || ActiveDrawingKey is null)
            {
                return;
            }

            lock (DrawingCacheLock)
            {
                // Removing the old node keeps each key in the usage list exactly once.
                if (DrawingCache.Remove(ActiveDrawingKey, out DrawingCacheEntry removedEntry))
                {
                    DrawingCacheUsage.Remove(removedEntry.UsageNode);
                }

                LinkedListNode<string> usageNode = DrawingCacheUsage.AddFirst(ActiveDrawingKey);
                DrawingCache[ActiveDrawingKey] = new DrawingCacheEntry(snapshot, usageNode);
                // The unsaved set follows the snapshot's own flag, so caching a saved snapshot
                // clears an earlier unsaved mark for that key.
                SetCachedDrawingSaveState(ActiveDrawingKey, snapshot.IsSaved);

                // Evicts from the least recently used end. The 21st distinct key pushes out the
                // oldest saved one. Drawings with unsaved changes are kept, so the cache can grow
                // past the limit while they stay unsaved.
                while (DrawingCache.Count > DrawingCacheLimit)
                {
                    LinkedListNode<string>? oldUsageNode = DrawingCacheUsage.Last;
                    // Walks from the oldest entry toward newer ones, skipping the entry just added
                    // and any key that is unsaved, either in the set or in its snapshot.
                    while (oldUsageNode is not null && (oldUsageNode == usageNode || UnsavedDrawingKeys.Contains(oldUsageNode.Value) || !DrawingCache[oldUsageNode.Value].Snapshot.IsSaved))
                    {
                        oldUsageNode = oldUsageNode.Previous;
                    }

                    if (oldUsageNode is null)
                    {
                        // No evictable entry is left, and breaking here stops the outer loop from
                        // spinning forever.
                        break;
                    }

                    DrawingCacheUsage.Remove(oldUsageNode);
                    DrawingCache.Remove(oldUsageNode.Value);
                    UnsavedDrawingKeys.Remove(oldUsageNode.Value);
                }
            }
        }

        /// <summary>
        /// Updates both the session flag and the shared set, so HasUnsavedDrawings sees the change
        /// before the snapshot is cached again.
        /// </summary>
        public void MarkActiveDrawingSaved()
        {
            IsActiveDrawingSaved = true;
            SetActiveDrawingSaveState(true);
        }

        public void MarkActiveDrawingUnsaved()
        {
            IsActiveDrawingSaved = false;
            SetActiveDrawingSaveState(false);
        }

        /// <summary>
        /// Static so any session can read any key; a hit moves the entry's stored node to the
        /// front, which marks it most recently used.
        /// </summary>
        public static bool TryGetCachedDrawing(string key, out PainterSnapshot? snapshot)
        {
            lock (DrawingCacheLock)
            {
                if (!DrawingCache.TryGetValue(key, out DrawingCacheEntry entry))
                {
                    snapshot = null;
                    return false;
                }

                DrawingCacheUsage.Remove(entry.UsageNode);
                DrawingCacheUsage.AddFirst(entry.UsageNode);
                snapshot = entry.Snapshot;
                return true;
            }
        }

        /// <summary>
        /// Checks both sources: keys marked unsaved even if never cached, and cached snapshots
        /// whose IsSaved flag is false.
        /// </summary>
        public static bool HasUnsavedDrawings()
        {
            lock (DrawingCacheLock)
            {
                return UnsavedDrawingKeys.Count > 0 || DrawingCache.Values.Any(entry => !entry.Snapshot.IsSaved);
            }
        }

        /// <summary>
        /// Rewrites each cached snapshot as saved with a with expression and keeps its usage node,
        /// so every entry becomes evictable and HasUnsavedDrawings returns false. The
        /// IsActiveDrawingSaved flags held by sessions are not changed.
        /// </summary>
        public static void DiscardUnsavedDrawings()
        {
            lock (DrawingCacheLock)
            {
                UnsavedDrawingKeys.Clear();
                // The keys are copied to a list so that the loop does not enumerate the dictionary
                // it writes to.
                foreach (string key in DrawingCache.Keys.ToList())
                {
                    DrawingCacheEntry entry = DrawingCache[key];
                    DrawingCache[key] = entry with { Snapshot = entry.Snapshot with { IsSaved = true } };
                }
            }
        }

        /// <summary>
        /// Does nothing without an active key; otherwise it updates the shared unsaved set while
        /// holding the shared lock.
        /// </summary>
        private void SetActiveDrawingSaveState(bool isSaved)
        {
            if (ActiveDrawingKey is null)
            {
                return;
            }

            lock (DrawingCacheLock)
            {
                SetCachedDrawingSaveState(ActiveDrawingKey, isSaved);
            }
        }

        /// <summary>
        /// Callers hold DrawingCacheLock. Marking a key saved removes it and marking it unsaved
        /// adds it, so repeated calls leave the set unchanged.
        /// </summary>
        private static void SetCachedDrawingSaveState(string key, bool isSaved)
        {
            if (isSaved)
            {
                UnsavedDrawingKeys.Remove(key);
                return;
            }

            UnsavedDrawingKeys.Add(key);
        }
    }
}
