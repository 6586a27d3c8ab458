/*
 * Drives the UI Builder window with HostRun commands. The test builds a project with a button and
 * a checkbox, previews it, copies its C#, exports and re-imports it as JSON, and undoes a rename.
 * It then starts a new host on the same config directory to check that the projects were saved.
 */
using Xunit;

namespace ZeroTweaks.Tests;

public class UiBuilderJobTests
{
    [Fact]
    public void ProjectBuiltInTheWindowPreviewsCopiesItsClassExportsImportsUndoesAndSurvivesARestart()
    {
        string directory;
        using (var host = new HostRun())
        {
            directory = host.ConfigDirectory;
            // Dragging element 8 (the checkbox) onto element 7 (the button) puts the checkbox
            // first. The generated names checkbox7 and button8 follow this new order.
            host.Run("/zt builder", "frame", "click New", "frame", "click Button", "frame", "click Checkbox", "frame",
                "input Class name ShopWindow", "drag 8. Checkbox: Enable option -> 7. Button: Button", "frame", "frame");

            var preview = host.Run("click Open preview", "frame", "frame").Split("== UI Builder Preview ==")[^1].Split("== ")[0];
            Assert.Contains("[Button]", preview);
            Assert.Contains("[ ] Enable option", preview);

            var code = host.Run("click Copy C#", "frame", "clipboard");
            Assert.Contains("public sealed class ShopWindow : Window", code);
            Assert.Contains("ImGui.Checkbox(\"Enable option###checkbox7\", ref checkbox7);", code);
            Assert.Contains("if (ImGui.Button(\"Button###button8\"))", code);

            var imported = host.Run("click Export JSON", "frame", "click Import JSON", "frame",
                "click Paste clipboard", "frame", "click Import project", "frame");
            Assert.Contains("Imported project \"New window 2\".", imported);
            Assert.Single(Directory.GetFiles(Path.Combine(directory, "ZeroTweaks", "ui-builder-exports"), "New window-*.json"));
            var projects = host.Session.Plugin.Configuration.UiBuilderProjects;
            // The import gets its own Id but copies every element's kind and label.
            Assert.NotEqual(projects[1].Id, projects[2].Id);
            Assert.Equal(projects[1].Elements.Select(element => (element.Kind, element.Label)),
                projects[2].Elements.Select(element => (element.Kind, element.Label)));

            // Undo restores ShopWindow; the last "Class name:" line in the output is the current
            // value.
            var undone = host.Run("input Class name Changed", "frame", "click Undo", "frame", "frame");
            Assert.EndsWith("Class name: ShopWindow", undone.Split("\n").Last(line => line.StartsWith("Class name:")));
        }

        using var restarted = new HostRun(directory);
        Assert.Equal(["Example window", "New window", "New window 2"],
            restarted.Session.Plugin.Configuration.UiBuilderProjects.Select(project => project.Name));
        // Skip(1) passes over "Example window"; both built projects, the original and its import,
        // kept ShopWindow across the restart.
        Assert.All(restarted.Session.Plugin.Configuration.UiBuilderProjects.Skip(1),
            project => Assert.Equal("ShopWindow", project.ClassName));
    }
}
