using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using System.Text.Json.Serialization;

namespace ProjectDatabase.Models
{
    /// <summary>
    /// One recipe as stored in a branch's *_recipes.json file; ProjectName and BranchName are
    /// overwritten by the loaders from the folder the file was found in.
    /// </summary>
    public class RecipeData
    {
        /// <summary>
        /// Имя/код рецептуры, например "KR0021234567"
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Set on load, not trusted from the file: the project name for root recipes,
        /// "project/branch" for branch folders.
        /// </summary>
        public string ProjectName { get; set; } = "";
        /// <summary>
        /// КР (КГ? или другая единица измерения)
        /// </summary>
        public double? KR { get; set; }

        /// <summary>
        /// Плотность резиновой смеси, кг/м3
        /// </summary>
        public double? Density { get; set; }

        /// <summary>
        /// Модуль от 10 до 300 процентов
        /// </summary>
        public double? Modulus { get; set; }

        /// <summary>
        /// Комментарий пользователя
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Температура стеклования (t(g2)) или другое поле, по необходимости
        /// </summary>
        public double? RoomTemperature { get; set; }

        /// <summary>
        /// Таблица состава рецептуры
        /// </summary>
        public List<ComponentItem> Components { get; set; } = new List<ComponentItem>();

        /// <summary>
        /// Список прикреплённых файлов (например, .docx, .pdf)
        /// </summary>
        public List<AttachedFile> AttachedFiles { get; set; } = new List<AttachedFile>();

        /// <summary>
        /// Путь к изображению рецептуры (если нужно)
        /// </summary>
        public string PhotoPath { get; set; }

        /// <summary>
        /// Имя ветви, к которой привязан этот рецепт 
        /// </summary>
        public string BranchName { get; set; }
    }
}
