/*
 * Checks ProjectRecipeStorage on real folders under Projects in the test app folder, where each
 * branch keeps <branch>/<branch>_recipes.json. Helpers create a fresh project, write raw text into
 * a branch file, or store one recipe through SaveToCustomPath. The tests cover a round trip of
 * fields, components and attached files, and how each load method reacts to missing, empty or
 * broken JSON. They also check the project and branch names that are set on recipes loaded from
 * branch folders.
 */
using ProjectDatabase.Helpers;
using ProjectDatabase.Models;
using Xunit;

namespace ProjectDatabase.Tests
{
    public class ProjectRecipeStorageTests
    {
        // Each test gets its own project under the app folder, as the program lays them out
        private static string NewProject(string name)
        {
            // An old folder from an earlier run is deleted, so files from that run cannot add
            // recipes.
            string dir = Path.Combine(AppContext.BaseDirectory, "Projects", name);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns the file path, e.g. branch "B" gives &lt;project&gt;/B/B_recipes.json.
        /// </summary>
        private static string BranchFile(string projectDir, string branch, string json)
        {
            string dir = Directory.CreateDirectory(Path.Combine(projectDir, branch)).FullName;
            string file = Path.Combine(dir, $"{branch}_recipes.json");
            File.WriteAllText(file, json);
            return file;
        }

        private static void SaveRecipe(string projectDir, string branch, string name)
        {
            string file = BranchFile(projectDir, branch, "");
            // ProjectName is set to a stale value, so the tests can show that loading replaces it.
            ProjectRecipeStorage.SaveToCustomPath(file, new List<RecipeData> { new RecipeData { Name = name, ProjectName = "старое", BranchName = branch } });
        }

        [Fact]
        public void SavedRecipes_LoadBackWithComponentsAndFiles()
        {
            // The file starts empty and is then written over by SaveToCustomPath.
            string file = BranchFile(NewProject("T_RoundTrip"), "B", "");
            var recipe = new RecipeData
            {
                Name = "KR1",
                KR = 1.5,
                Components = { new ComponentItem { Index = 1, Component = "Каучук", Phr = 100, Mass = 0.5, Cost = 12.3 } },
                AttachedFiles = { new AttachedFile { FileName = "a.pdf", FilePath = "Projects/T_RoundTrip/B/KR1/a.pdf" } }
            };

            ProjectRecipeStorage.SaveToCustomPath(file, new List<RecipeData> { recipe });
            var loaded = Assert.Single(ProjectRecipeStorage.LoadFromCustomPath(file));

            Assert.Equal(("KR1", 1.5), (loaded.Name, loaded.KR));
            var component = Assert.Single(loaded.Components);
            Assert.Equal(("Каучук", 100.0, 0.5, 12.3), (component.Component, component.Phr, component.Mass, component.Cost));
            Assert.Equal("Projects/T_RoundTrip/B/KR1/a.pdf", Assert.Single(loaded.AttachedFiles).FilePath);
        }

        [Fact]
        public void LoadFromCustomPath_MissingEmptyOrBrokenFile_GivesEmptyList()
        {
            string dir = NewProject("T_BadFiles");

            // A file that does not exist, one of only spaces and one with cut-off JSON should each
            // give an empty list and no exception.
            Assert.Empty(ProjectRecipeStorage.LoadFromCustomPath(Path.Combine(dir, "нет.json")));
            Assert.Empty(ProjectRecipeStorage.LoadFromCustomPath(BranchFile(dir, "Empty", "  ")));
            Assert.Empty(ProjectRecipeStorage.LoadFromCustomPath(BranchFile(dir, "Broken", "[{")));
        }

        [Fact]
        public void LoadAllFromBranches_TagsBranchRecipesWithProjectAndBranch()
        {
            SaveRecipe(NewProject("T_All"), "B", "R1");

            var recipe = Assert.Single(ProjectRecipeStorage.LoadAllFromBranches("T_All"));

            // A branch "B" of project "T_All" is expected to give ProjectName "T_All/B", not the
            // saved value.
            Assert.Equal(("T_All/B", "B"), (recipe.ProjectName, recipe.BranchName));
        }

        [Fact]
        public void LoadAllFromBranches_ListsRootRecipesFromTheRootBranchFolder()
        {
            // AddEditRecipeWindow saves the root branch's recipes in Projects/P/P/P_recipes.json
            SaveRecipe(NewProject("T_Root"), "T_Root", "R0");

            // For the root branch, which has the same name as the project, ProjectName is expected
            // to be the bare project name and not "T_Root/T_Root".
            var recipe = Assert.Single(ProjectRecipeStorage.LoadAllFromBranches("T_Root"));

            Assert.Equal(("R0", "T_Root", "T_Root"), (recipe.Name, recipe.ProjectName, recipe.BranchName));
        }

        [Fact]
        public void LoadRecipesForProject_SkipsBrokenFileAndReadsTheRest()
        {
            string dir = NewProject("T_Project");
            SaveRecipe(dir, "B", "R1");
            BranchFile(dir, "Broken", "{не json");

            // A broken branch file should be skipped without losing the good branch.
            Assert.Equal("R1", Assert.Single(ProjectRecipeStorage.LoadRecipesForProject("T_Project")).Name);
        }

        [Fact]
        public void LoadRecipesForBranch_ThrowsOnBrokenJson()
        {
            BranchFile(NewProject("T_Branch"), "B", "[{");

            // Unlike LoadFromCustomPath and LoadRecipesForProject, this method is expected to let
            // the JSON error through.
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProjectRecipeStorage.LoadRecipesForBranch("T_Branch", "B"));
        }
    }
}
