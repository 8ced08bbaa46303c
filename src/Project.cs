/*
 * Holds a project's name, cover image path, recipes and branches, with OpenProjectCommand wrapping
 * OpenProject in a RelayCommand for binding.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Input;
using ProjectDatabase.Models;

namespace ProjectDatabase
{
    public class Project
    {
        public ICommand OpenProjectCommand { get; }

        public string Name { get; set; }

        public string ImagePath { get; set; }

        /// <summary>
        /// Recipes starts empty, and ProjectDetailsWindow fills it from storage when it finds it
        /// empty.
        /// </summary>
        public List<RecipeData> Recipes { get; set; } = new();

        public List<BranchNode> Branches { get; set; } = new();

        public Project()
        {
            OpenProjectCommand = new RelayCommand(OpenProject);
        }

        public void OpenProject()
        {
            // Заглушка
        }

    }
}
