using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using ProjectDatabase.UserControls;
using System.Text.Json.Serialization;

namespace ProjectDatabase.Models
{
    /// <summary>
    /// Представляет одну сущность ветви разработки в структуре иерархического дерева.
    /// </summary>
    public class BranchNode
    {
        /// <summary>
        /// Название ветви (отображается в UI).
        /// </summary>
        public string Name { get; set; } = "Новая ветвь";
        /// <summary>
        /// Название родительской ветви (для восстановления дерева при загрузке).
        /// </summary>
        public string ParentName { get; set; }

        /// <summary>
        /// Kept out of System.Text.Json output so the parent/child cycle is not written; the tree
        /// is rebuilt from ParentName or Children on load.
        /// </summary>
        [JsonIgnore]
        public BranchNode Parent { get; set; }



        /// <summary>
        /// Комментарий пользователя к ветви.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Статус ветви (например, "В работе", "Завершена", "Удалена").
        /// </summary>
        public BranchNodeControl.BranchStatus Status { get; set; } = BranchNodeControl.BranchStatus.InProgress;

        /// <summary>
        /// Дочерние ветви.
        /// </summary>
        public List<BranchNode> Children { get; set; } = new();

        /// <summary>
        /// Список рецептур, привязанных к данной ветви (может быть пустым).
        /// </summary>
        public List<RecipeData> Recipes { get; set; } = new();

        /// <summary>
        /// Позиция X на Canvas (для сохранения структуры схемы).
        /// </summary>
        public double X { get; set; } = 100;

        /// <summary>
        /// Позиция Y на Canvas (для сохранения структуры схемы).
        /// </summary>
        public double Y { get; set; } = 100;
        /// <summary>
        /// Whether the node's children are shown on the canvas; saved with the node so the view
        /// state survives a reload.
        /// </summary>
        public bool IsExpanded { get; set; } = true;

    }
}
