/*
 * Keeps a project's branch tree on disk under Projects/<project> in the application folder, with
 * the tree in branches.json and each branch's recipes in <name>/<name>_recipes.json. Loading and
 * saving walk the tree recursively and reset ParentName from each node's position, while
 * LoadBranchesAndRebuildTree rebuilds the nesting from the ParentName values instead. Renaming and
 * deleting act on branch folders, and RebuildBranchesFromFolders derives a tree from the folder
 * layout alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProjectDatabase.Models;

namespace ProjectDatabase.Helpers
{
    public static class BranchStorage
    {
        public static List<BranchNode> LoadBranches(string projectName)
        {
            string branchFile = Path.Combine(AppContext.BaseDirectory, "Projects", projectName, "branches.json");

            if (File.Exists(branchFile))
            {
                // Newtonsoft reads the nested Children arrays; a file holding JSON null yields an
                // empty list instead of null.
                var branches = JsonConvert.DeserializeObject<List<BranchNode>>(File.ReadAllText(branchFile)) ?? new();

                // Sets ParentName on every node from its place in the tree, null for roots and the
                // parent's Name for children, overriding whatever the file held.
                void RestoreParents(BranchNode node, string parentName)
                {
                    node.ParentName = parentName;
                    foreach (var child in node.Children)
                        RestoreParents(child, node.Name);
                }

                foreach (var b in branches)
                    RestoreParents(b, null);

                return branches;
            }
            return new();
        }

        /// <summary>
        /// Resets ParentName across the whole tree before writing, so the saved names match the
        /// current nesting.
        /// </summary>
        public static void SaveBranches(string projectName, List<BranchNode> branches)
        {
            // preserve ParentName for serialization
            void PreserveParents(BranchNode node, string parent)
            {
                node.ParentName = parent;
                foreach (var child in node.Children)
                    PreserveParents(child, node.Name);
            }
            foreach (var b in branches)
                PreserveParents(b, null);

            // Ignore makes Newtonsoft leave out a reference that loops back to an object already
            // being written, instead of throwing.
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
            string path = Path.Combine(AppContext.BaseDirectory, "Projects", projectName, "branches.json");
            string json = JsonConvert.SerializeObject(branches, settings);
            File.WriteAllText(path, json);
        }


        /// <summary>
        /// Renames branch folder Projects/&lt;project&gt;/&lt;old&gt;, then its recipes file, then the
        /// BranchName stored in it. A failed folder move throws before anything else changes.
        /// </summary>
        public static void RenameBranchFolder(string projectName, string oldName, string newName)
        {
            // === 1. Переименовываем папку ветви ===
            string projectFolder = Path.Combine(AppContext.BaseDirectory, "Projects", projectName);
            string oldFolder = Path.Combine(projectFolder, oldName);
            string newFolder = Path.Combine(projectFolder, newName);

            if (Directory.Exists(oldFolder))
            {
                Directory.Move(oldFolder, newFolder);
            }

            // === 2. Обновляем имя файла с рецептурой ===
            string oldRecipesFile = Path.Combine(newFolder, $"{oldName}_recipes.json");
            // Both paths sit in newFolder, so steps 2 and 3 run even when oldFolder was absent, as
            // long as a folder with the new name exists.
            string newRecipesFile = Path.Combine(newFolder, $"{newName}_recipes.json");

            if (File.Exists(oldRecipesFile))
            {
                File.Move(oldRecipesFile, newRecipesFile);
            }

            // === 3. Обновляем содержимое файла (BranchName) ===
            if (File.Exists(newRecipesFile))
            {
                // Runs whenever the renamed file exists, so every recipe in it ends up with
                // BranchName equal to newName.
                var recipes = ProjectRecipeStorage.LoadFromCustomPath(newRecipesFile);
                foreach (var recipe in recipes)
                {
                    recipe.BranchName = newName; // ← обновляем
                }
                ProjectRecipeStorage.SaveToCustomPath(newRecipesFile, recipes);
            }
        }

        /// <summary>
        /// Deletes the folder of a branch and those of all its sub-branches, with everything in
        /// them; every branch folder lies directly under Projects/&lt;project&gt;.
        /// </summary>
        public static void DeleteBranchFolders(string projectName, BranchNode branch)
        {
            // Resolved directly under the project rather than inside the parent's folder, so each
            // child needs its own recursive call.
            string branchFolder = Path.Combine(AppContext.BaseDirectory, "Projects", projectName, branch.Name);
            if (Directory.Exists(branchFolder))
                Directory.Delete(branchFolder, true);

            foreach (var child in branch.Children)
                DeleteBranchFolders(projectName, child);
        }

        /// <summary>
        /// Treats branches.json as a flat list and links each node to the node whose Name equals
        /// its ParentName, adding it to that node's Children and setting Parent.
        /// </summary>
        public static List<BranchNode> LoadBranchesAndRebuildTree(string projectName)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Projects", projectName, "branches.json");
            if (!File.Exists(file))
            {
                return new();
            }

            var json = File.ReadAllText(file);
            var flatList = JsonConvert.DeserializeObject<List<BranchNode>>(json) ?? new();
            // Keyed by Name, so two branches with the same name make ToDictionary throw.
            var branchMap = flatList.ToDictionary(b => b.Name);

            foreach (var node in flatList)
            {
                // A ParentName that matches no branch leaves the node unlinked, and since it is
                // non-empty the node is also left out of the returned roots.
                if (!string.IsNullOrEmpty(node.ParentName) && branchMap.TryGetValue(node.ParentName, out var parent))
                {
                    parent.Children.Add(node);
                    node.Parent = parent;
                }
            }

            // корневые — те, у которых нет ParentName
            return flatList.Where(b => string.IsNullOrEmpty(b.ParentName)).ToList();
        }

        public static List<BranchNode> RebuildBranchesFromFolders(string projectName)
        {
            string projectPath = Path.Combine(AppContext.BaseDirectory, "Projects", projectName);
            Console.WriteLine($"[DEBUG] Rebuilding branches from path: {projectPath}");

            if (!Directory.Exists(projectPath))
            {
                Console.WriteLine($"[ERROR] Project path not found: {projectPath}");
                return new();
            }

            var branchTree = GetChildBranches(projectPath);
            Console.WriteLine($"[DEBUG] Final branch count: {branchTree.Count}");
            return branchTree;
        }

        /// <summary>
        /// Recurses into each kept folder, so nested folders become Children with ParentName set to
        /// the enclosing folder's name. Example: P/A/x_recipes.json and P/A/B/y_recipes.json give
        /// root A with child B.
        /// </summary>
        private static List<BranchNode> GetChildBranches(string folderPath, string parentName = null)
        {
            var result = new List<BranchNode>();

            foreach (var dir in Directory.GetDirectories(folderPath))
            {
                var name = Path.GetFileName(dir);
                // Skips UploadFiles, bin and Images in any letter case, and any folder whose name
                // starts with an underscore.
                if (name.Equals("UploadFiles", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Images", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("_"))
                {
                    continue;
                }

                var recipeFile = Directory.GetFiles(dir, "*_recipes.json").FirstOrDefault();
                // A folder without any *_recipes.json file is dropped together with its whole
                // subtree, even if deeper folders would qualify.
                if (recipeFile == null)
                {
                    continue;
                }

                var children = GetChildBranches(dir, name);

                result.Add(new BranchNode
                {
                    Name = name,
                    ParentName = parentName,
                    Children = children
                });
            }

            return result;
        }


    }
}
