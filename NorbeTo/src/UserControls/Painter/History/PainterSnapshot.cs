using NorbeTo.UserControls.Painter.Adjustments;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History.Commands;

// 檔案用途：save/reset/load 與圖層刪除的全量狀態還原 snapshot，含 layer 基本屬性與 mask。

/// <summary>
/// 可完整還原往昔畫數 & 顯示內容的快照，用於「儲存」或重設/載入時的狀態恢復。
/// 歷史 undo/redo 已改以增量動作記錄，避免長 timelapse 造成記憶體暴增。
/// </summary>
/// <param name="Strokes">筆觸數組快照。</param>
/// <param name="Pixels">繪圖 layer 像素圖快照（pixel canvas 模式）。</param>
/// <param name="ActiveDrawingLayerId">存檔時的前端焦點繪圖 layer。</param>
/// <param name="DrawingLayers">所有繪圖 layer 狀態快照。</param>
/// <param name="Images">圖片快照數組。</param>
/// <param name="ArrowTexts">文字框快照數組。</param>
/// <param name="AdjustmentLayers">編輯期調整 layer 狀態快照。</param>
/// <param name="LayerMasks">所有 mask 對應快照。</param>
/// <param name="ShapeMasks">形狀 mask 對應快照。</param>
/// <param name="IsSaved">是否已存檔。</param>
internal sealed record PainterSnapshot(
    StrokeCollection Strokes,
    PainterLayerPixels Pixels,
    DrawingLayerSnapshot[] DrawingLayers,
    int ActiveDrawingLayerId,
    ImageSnapshot[] Images,
    ArrowTextSnapshot[] ArrowTexts,
    PainterAdjustmentLayerSnapshot[] AdjustmentLayers,
    Dictionary<string, PainterLayerMask> LayerMasks,
    Dictionary<string, PainterShapeMask> ShapeMasks,
    bool IsSaved);

/// <summary>
/// Per-layer state captured inside a full snapshot; HasLayerMask only flags a mask, the mask data
/// itself lives in the snapshot's LayerMasks dictionary.
/// </summary>
internal sealed record DrawingLayerSnapshot(
    int Id,
    Guid LayerId,
    string Name,
    bool IsVisible,
    PainterLayerContentKind ContentKind,
    PainterLayerAnimation Animation,
    PainterLayerStatus Status,
    string GenerationError,
    PainterAiGenerationLayerSelection? AiGenerationSelection,
    PainterShapeMask? AiGenerationShapeMask,
    bool HasLayerMask,
    StrokeCollection Strokes,
    PainterLayerPixels Pixels);
