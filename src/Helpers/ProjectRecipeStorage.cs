/*
 * Loads and saves recipe lists as System.Text.Json files named <name>_recipes.json inside
 * Projects/<project> in the application folder. LoadAllFromBranches gathers the project's root
 * file and the file of each direct subfolder, tagging every recipe with where it came from, while
 * LoadRecipesForProject scans all depths without tagging. LoadFromCustomPath and SaveToCustomPath
 * report failures only on the console and do not throw, whereas LoadRecipesForBranch catches
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ProjectDatabase.Models;

namespace ProjectDatabase.Helpers
{
    public static class ProjectRecipeStorage
    {
        public static List<RecipeData> LoadAllFromBranches(string projectName)
        {
            var allRecipes = new List<RecipeData>();

            // A blank name returns an empty list before the disk is touched.
            if (string.IsNullOrWhiteSpace(projectName))
            {
                Console.WriteLine("[ERROR] projectName is null or empty");
                return allRecipes;
            }

            try
            {
                string projectPath = Path.Combine(AppContext.BaseDirectory, "Projects", projectName);
                string rootRecipeFilePath = Path.Combine(projectPath, $"{projectName}_recipes.json");

                // Загружаем корневой файл всегда, если существует
                if (File.Exists(rootRecipeFilePath))
                {
                    var rootRecipes = LoadFromCustomPath(rootRecipeFilePath) ?? new List<RecipeData>();
                    foreach (var r in rootRecipes)
                    {
                        // Root-file recipes get the project name as both ProjectName and
                        // BranchName, overriding whatever the file stored.
                        r.ProjectName = projectName;
                        r.BranchName = projectName;
                    }
                    allRecipes.AddRange(rootRecipes);
                }

                if (!Directory.Exists(projectPath))
                {
                    Console.WriteLine("[ERROR] Project path not found: " + projectPath);
                    return allRecipes;
                }

                // Only direct subfolders are checked, and only for a file named after the folder
                // itself; deeper folders are not read here.
                foreach (var dir in Directory.GetDirectories(projectPath))
                {
                    string dirName = Path.GetFileName(dir);

                    // Корневая ветвь (папка с именем проекта) хранит рецептуры в своей папке,
                    // как и остальные ветви
                    string expectedRecipeFileName = Path.Combine(dir, $"{dirName}_recipes.json");

                    if (File.Exists(expectedRecipeFileName))
                    {
                        var subRecipes = LoadFromCustomPath(expectedRecipeFileName) ?? new List<RecipeData>();
                        foreach (var r in subRecipes)
                        {
                            // Example: project "Alpha" and folder "B1" give ProjectName
                            // "Alpha/B1"; a folder named "Alpha" keeps plain "Alpha", so its
                            // recipes carry the same tags as the root file's.
                            r.ProjectName = dirName == projectName ? projectName : $"{projectName}/{dirName}";
                            r.BranchName = dirName;
                        }
                        allRecipes.AddRange(subRecipes);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O error ends the scan but keeps the recipes gathered so far, which are
                // still returned.
                Console.WriteLine("[FATAL] LoadAllFromBranches failed: " + ex.Message);
            }

            return allRecipes;
        }


        /// <summary>
        /// Returns an empty list for a missing file, blank content, JSON null or any exception,
        /// logging which case occurred, so callers cannot tell a failure from an empty file.
        /// </summary>
        public static List<RecipeData> LoadFromCustomPath(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Console.WriteLine("[ERROR] Recipe file does not exist: " + path);
                    return new();
                }

                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    Console.WriteLine("[WARNING] Recipe file is empty: " + path);
                    return new();
                }

                var recipes = JsonSerializer.Deserialize<List<RecipeData>>(json);
                if (recipes == null)
                {
                    Console.WriteLine("[ERROR] Failed to deserialize recipes from: " + path);
                    return new();
                }

                return recipes;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Exception while loading recipes from " + path + ": " + ex.Message);
                return new();
            }
        }

        public static void SaveToCustomPath(string path, List<RecipeData> recipes)
        {
            try
            {
                // Overwrites the whole file with indented JSON; a failure is only logged, so
                // callers get no signal that the save failed.
                var json = JsonSerializer.Serialize(recipes, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
                Console.WriteLine($"[DEBUG] Saved {recipes.Count} recipes to {path}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Failed to save recipes to " + path + ": " + ex.Message);
            }
        }


        /// <summary>
        /// Reads Projects/&lt;project&gt;/&lt;branch&gt;/&lt;branch&gt;_recipes.json and returns
        /// the recipes as stored, without setting ProjectName or BranchName; malformed JSON and
        /// read errors propagate to the caller.
        /// </summary>
        public static List<RecipeData> LoadRecipesForBranch(string projectName, string branchName)
        {
            string pathToFile = Path.Combine(
                Path.Combine(AppContext.BaseDirectory, "Projects", projectName, branchName),
                $"{branchName}_recipes.json"
            );

            if (!File.Exists(pathToFile)) return new List<RecipeData>();

            var json = File.ReadAllText(pathToFile);
            return JsonSerializer.Deserialize<List<RecipeData>>(json) ?? new();
        }

        public static List<RecipeData> LoadRecipesForProject(string projectName)
        {
            string projectPath = Path.Combine(AppContext.BaseDirectory, "Projects", projectName);
            var recipes = new List<RecipeData>();

            if (!Directory.Exists(projectPath))
                return recipes;

            // Проходим по всем подкаталогам рекурсивно
            var recipeFiles = Directory.GetFiles(projectPath, "*_recipes.json", SearchOption.AllDirectories);

            // The AllDirectories search also picks up the project's root file and any file ending
            // in _recipes.json at any depth, not only files named after their folder.
            foreach (var file in recipeFiles)
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var fileRecipes = JsonSerializer.Deserialize<List<RecipeData>>(json);
                    // JSON null adds nothing, and the recipes are not tagged with their project or
                    // branch.
                    if (fileRecipes != null)
                        recipes.AddRange(fileRecipes);
                }
                catch
                {
                    // поврежденный файл пропускается, загрузка остальных продолжается
                }
            }

            return recipes;
        }

    }
}
