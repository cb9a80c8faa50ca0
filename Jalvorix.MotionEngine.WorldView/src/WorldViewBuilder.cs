namespace Jalvorix.MotionEngine.WorldView;

/// <summary>
/// Provides methods for building and manipulating WorldView instances.
/// </summary>
public static class WorldViewBuilder {
    /// <summary>
    /// Creates a world view without any item sources.
    /// </summary>
    /// <returns>An empty WorldView instance.</returns>
    public static WorldView GetEmptyView() {
        return new WorldView();
    }

    /// <summary>
    /// Returns a copy of the specified world view.
    /// </summary>
    /// <param name="view">The world view to be copied.</param>
    /// <returns>A new instance of <see cref="WorldView"/> that is a copy of the specified world view.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the specified world view is null.</exception>
    public static WorldView GetCopyOfView(
        IWorldView view) {
        ArgumentNullException.ThrowIfNull(view);

        // The copy shares the same source instances, so item changes made through either view are
        // visible in both. Filters are not carried over, so the copy starts unfiltered.
        return new WorldView(view.GetSources());
    }


    /// <summary>
    /// Returns a merged view of two given world views.
    /// </summary>
    /// <param name="view1">The first world view.</param>
    /// <param name="view2">The second world view.</param>
    /// <returns>A merged world view.</returns>
    /// <exception cref="ArgumentNullException">Thrown when either view1 or view2 is null.</exception>
    public static WorldView GetMergedView(
        IWorldView view1,
        IWorldView view2) {
        ArgumentNullException.ThrowIfNull(view1);
        ArgumentNullException.ThrowIfNull(view2);

        // Both source lists are taken before the new view is built, so the result does not track
        // later changes to either input.
        var sources1 = view1.GetSources();
        var sources2 = view2.GetSources();

        var mergedView = new WorldView();
        // Sources present in both views end up once in the set, so shared sources are not queried
        // twice. Filters from neither view are carried over.
        mergedView.AddSources(sources1);
        mergedView.AddSources(sources2);
        return mergedView;
    }
}
