using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using ElteVo.Storage;
using ElteVo.UI.Views.Tabs;
using Xunit;

namespace ElteVo.Tests.Projects;

public class ProjectsViewTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ProjectsViewTests).Assembly);

    /// <summary>The view's projects folder (AppPaths.Root/Projects), emptied for each test.</summary>
    private static string FreshProjectsFolder()
    {
        var dir = Path.Combine(AppPaths.Root, "Projects");
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string WriteFlp(string path, params string[] samplePaths)
    {
        var flp = new FlpBytes();
        var ch = (ushort)0;
        foreach (var s in samplePaths) flp.Word(0x40, ch++).Text(0xC4, s);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, flp.ToArray());
        return path;
    }

    private static List<string> ProjectNames(ProjectsView view) =>
        view.FlpListHost.Children.Cast<StackPanel>()
            .Select(p => ((Canvas)((Border)p.Children[0]).Child!).Children.OfType<TextBlock>().First().Text!)
            .ToList();

    [Fact]
    public async Task Lists_projects_filters_by_search_and_expands_to_samples_with_size_or_missing_also_after_a_search()
    {
        var dir = FreshProjectsFolder();
        var kick = Path.Combine(dir, "kick.wav");
        File.WriteAllBytes(kick, new byte[1536]);
        WriteFlp(Path.Combine(dir, "Alpha Beat.flp"), kick, Path.Combine(dir, "gone", "snare.wav"));
        WriteFlp(Path.Combine(dir, "2025", "Night Drive.flp"));

        var samples = await Session.Dispatch(async () =>
        {
            var view = new ProjectsView();
            var window = new Window { Width = 500, Height = 700, Content = view };
            window.Show();

            Assert.Equal(new[] { "Alpha Beat", "Night Drive" }, ProjectNames(view));

            view.SearchBox.Text = "night";
            Dispatcher.UIThread.RunJobs(); // TextChanged is raised through the dispatcher
            Assert.Equal(new[] { "Night Drive" }, ProjectNames(view));
            view.SearchBox.Text = "zzz";
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(ProjectNames(view));
            Assert.True(view.EmptyHint.IsVisible);
            Assert.Equal("No projects match your search.", view.EmptyHintSub.Text);
            view.SearchBox.Text = "";
            Dispatcher.UIThread.RunJobs();

            // Left-click the first project's header to expand it; its samples load off the UI thread.
            var project = (StackPanel)view.FlpListHost.Children[0];
            var at = project.Children[0].TranslatePoint(new Point(20, 20), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            var samplesHost = (StackPanel)project.Children[1];
            for (var i = 0; i < 200 && samplesHost.Children.Count == 0; i++) await Task.Delay(10);

            // A search that still matches the expanded project shows it with its samples.
            view.SearchBox.Text = "alpha";
            Dispatcher.UIThread.RunJobs();
            samplesHost = (StackPanel)((StackPanel)view.FlpListHost.Children.Single()).Children[1];
            Assert.True(samplesHost.Height > 0);
            var rows = samplesHost.Children.Cast<Border>()
                .Select(b => string.Join(" | ", ((Canvas)b.Child!).Children.OfType<TextBlock>().Select(t => t.Text)))
                .ToList();
            window.Close();
            return rows;
        }, CancellationToken.None);

        Assert.Equal(new[] { "kick.wav | WAV · 1.5 KB", "snare.wav | WAV · missing" }, samples);
    }

    [Fact]
    public async Task Rename_moves_the_flp_in_its_folder_and_delete_removes_it()
    {
        var dir = FreshProjectsFolder();
        var alpha = WriteFlp(Path.Combine(dir, "Alpha.flp"));
        var night = WriteFlp(Path.Combine(dir, "Night.flp"));

        var names = await Session.Dispatch(() =>
        {
            var view = new ProjectsView();
            var window = new Window { Content = view };
            window.Show();

            // A name already taken is refused and both files stay.
            Assert.ThrowsAny<IOException>(() => view.RenameProject(alpha, "Night"));

            view.RenameProject(alpha, "  Zeta Final ");
            view.DeleteProject(night);
            var result = ProjectNames(view);
            window.Close();
            return result;
        }, CancellationToken.None);

        Assert.Equal(new[] { "Zeta Final" }, names);
        Assert.True(File.Exists(Path.Combine(dir, "Zeta Final.flp")));
        Assert.False(File.Exists(alpha));
        Assert.False(File.Exists(night));
    }
}
