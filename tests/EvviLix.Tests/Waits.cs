using EvviLix.UI.Shell;

namespace EvviLix.Tests;

/// <summary>What the workbench tests share: forms answered in order, waiting for background loads, the binder's nodes.</summary>
static class Waits
{
    /// <summary>Answers the workbench's forms in the order they are asked.</summary>
    public static void Answer(ShellViewModel vm, params string[][] answers)
    {
        var queue = new Queue<string[]>(answers);
        vm.Ask = _ => Task.FromResult<string[]?>(queue.Dequeue());
    }

    /// <summary>Waits up to 15 s for what a background load sets; a failure names the status line.</summary>
    public static async Task Until(Func<bool> done, ShellViewModel? vm = null)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), "status: " + vm?.StatusText);
    }

    public static IEnumerable<BinderNodeVm> Flatten(IEnumerable<BinderNodeVm> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));
}
