namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Список доступных типов слоёв.
/// </summary>
public enum PainterLayerKind
{
    /// <summary>
    /// Основной содержимое слоя, произвольное изображение вставленное со стороны.
    /// </summary>
    Image,

    /// <summary>
    /// Слой для нарисованная линия.
    /// </summary>
    Drawing,

    /// <summary>
    /// Слой цветовой коррекции, влияет на все слои.
    /// </summary>
    Adjustment,

    /// <summary>
    /// Группа слоёв, что вместе создают Стрелки с текстами.
    /// </summary>
    ArrowTextGroup,

    /// <summary>
    /// Layer marking a selection awaiting completion.
    /// </summary>
    PendingSelection
}
/// <summary>
/// Иконки показывающие в тают тип слоя.
/// </summary>
public enum PainterLayerIconKind
{
    None,
    Adjustment
}

/// <summary>
/// Статусы генераций для слоёв.
/// </summary>
public enum PainterLayerStatus
{
    /// <summary>Статус - нормальная работа.</summary>
    Normal,

    /// <summary>
    /// Status - the request is waiting to be processed.
    /// </summary>
    Pending,

    /// <summary>Статус - идёт выполнения запроса.</summary>
    Processing,

    /// <summary>Статус - запрос с ошибкой.</summary>
    Error
}
/// <summary>
/// Where a layer's content came from.
/// </summary>
public enum PainterLayerContentKind
{
    Default,
    SourceImage,
    AddedImage,
    Ink,
    Adjustment,
    AiGenerated
}
/// <summary>
/// Анимации для слоёв и загрузчика.
/// </summary>
public enum PainterLayerAnimation
{
    None,
    Spin,
    Pulse
}
/// <summary>
/// Выбор действия используемый для shapes.
/// </summary>
public enum PainterShapeOperation
{
    NewShape,
    Combine,
    Subtract,
    Intersect,
    Exclude,
    None
}
/// <summary>
/// Все доступные действия для Painter контрола. Используется для кисти и основного меню.
/// </summary>
public enum DrawingTool
{
    None,
    Draw,
    SoftBrush,
    Line,
    Rectangle,
    Arrow,
    ArrowText,
    Erase,
    Move,
    RectangleMarque,
    LassoMarque,
    Shape,
    ShapeMove,
    ShapeFillet
}
