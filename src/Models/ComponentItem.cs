namespace ProjectDatabase.Models
{
    /// <summary>
    /// Класс одного компонента в таблице ввода рецептуры
    /// </summary>
    public class ComponentItem
    {
        /// <summary>
        /// Порядковый номер компонента
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Компонент рецептуры
        /// </summary>
        public string Component { get; set; } = "";

        /// <summary>
        /// Содержание компонента в пересчете на 100 частей каучука ПФР, м.ч.
        /// </summary>
        public double? Phr { get; set; }

        /// <summary>
        /// Масса компонента на 1 кг резиновой смеси, кг
        /// </summary>
        public double? Mass { get; set; }

        /// <summary>
        /// Стоимость в рублях на 1 кг каретного слоя
        /// </summary>
        public double? Cost { get; set; }

        /// <summary>
        /// Проверка является ли строка заключительной (для блокировки редактирования и подсчета общей суммы итогов по таблице)
        /// </summary>
        public bool IsTotalRow { get; set; } = false;
    }


}
