using System.Windows;
using System.Windows.Data;

namespace NorbeTo.UserControls.Tables
{
    /// <summary>
    /// Описание колонки таблицы
    /// </summary>
    public class TableColumn
    {
        /// <summary>
        /// Выравнивание заголовка
        /// </summary>
        public HorizontalAlignment HeaderAlignment { get; set; }

        /// <summary>
        /// Выравнивание содержимого ячейки
        /// </summary>
        public HorizontalAlignment ContentAlignment { get; set; }

        /// <summary>
        /// Шаблон ячейки
        /// </summary>
        public DataTemplate? CellTemplate { get; set; }

        /// <summary>
        /// Биндинг текста ячейки
        /// </summary>
        public BindingBase? Binding { get; set; }

        /// <summary>
        /// Текст заголовка
        /// </summary>
        public string Header { get; set; } = string.Empty;

        /// <summary>
        /// Ширина колонки
        /// </summary>
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }
}
