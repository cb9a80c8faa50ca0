/*
 * Tests WorldView, which gathers items from several typed item sources. GetItems<T> returns items
 * from every source whose type is T or derives from it, then applies the filters attached for T.
 * AddItemToSource writes to a writable source of the item's own type.
 * WorldViewBuilder.GetMergedView merges views into one that holds shared sources once and carries
 * no filters.
 */
using System.Linq;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.WorldView;

namespace Program.Tests.WorldViews;

public class WorldViewTests
{
    private class Animal { }
    private class Cat : Animal { }

    [Fact]
    public void Items_come_from_every_source_of_the_type_or_a_derived_type_and_pass_all_filters()
    {
        var cats = new ItemSource<Cat>(new Cat(), new Cat());
        var animal = new Animal();
        var view = new WorldView(new ItemSource<Animal>(animal), cats, new ItemSource<string>("x"));

        // The Animal source and the two cats give 3 items; the string source is not of the type
        // and adds none.
        Assert.Equal(3, view.GetItems<Animal>().Count());

        // Both filters must pass, so the first cat is dropped by the second filter and only the
        // last cat is left.
        view.AttachItemFilter<Animal>(a => a is Cat);
        view.AttachItemFilter<Animal>(a => a != cats.GetItems().First());
        Assert.Equal([cats.GetItems().Last()], view.GetItems<Animal>());
        // Filters are keyed by the queried type, so a query for Cat is not filtered.
        Assert.Equal(2, view.GetItems<Cat>().Count());
    }

    [Fact]
    public void Items_are_added_to_a_writable_source_of_their_type_only()
    {
        var strings = new ItemSource<string>();
        var view = new WorldView(strings);

        view.AddItemToSource("a");
        Assert.Equal(["a"], view.GetItems<string>());

        // There is no int source to write to, and a FilteredItemSource over a view is not
        // writable, so both calls throw.
        Assert.Throws<InvalidOperationException>(() => view.AddItemToSource(1));
        var readOnly = new WorldView(new FilteredItemSource<string>(view, _ => true));
        Assert.Throws<InvalidOperationException>(() => readOnly.AddItemToSource("b"));
    }

    [Fact]
    public void An_item_goes_to_the_writable_source_of_its_type_when_a_derived_type_source_comes_first()
    {
        var animals = new ItemSource<Animal>();
        // The Cat source comes first, but an Animal is not a Cat, so the item goes to the Animal
        // source.
        var view = new WorldView(new ItemSource<Cat>(), animals);
        var animal = new Animal();

        view.AddItemToSource(animal);

        Assert.Equal([animal], animals.GetItems());
    }

    [Fact]
    public void A_merged_view_holds_shared_sources_once_and_no_filters()
    {
        var shared = new ItemSource<int>(1, 2);
        var first = new WorldView(shared);
        first.AttachItemFilter<int>(i => i > 1);
        var second = new WorldView(shared, new ItemSource<int>(3));

        // The shared source appears once, and first's filter is not carried over, so 1 is among
        // the items.
        var merged = WorldViewBuilder.GetMergedView(first, second);

        Assert.Equal(2, merged.GetSources().Count());
        Assert.Equal([1, 2, 3], merged.GetItems<int>().OrderBy(i => i));
    }
}
