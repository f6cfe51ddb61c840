/*
 * Checks that clsDisplayList.Add places each object below the one before it.
 */
using WELDAZO.Tools.ScrollerAbout;
using Xunit;

public class ScrollerAboutTests
{
    [Fact]
    public void AddStacksEachItemBelowTheLastWithTheLineSpacing()
    {
        var list = new clsDisplayList();
        var first = new clsDisplayObject { DisplayHeight = 12, DisplayYOffset = 5 };
        var second = new clsDisplayObject { DisplayHeight = 20 };
        var third = new clsDisplayObject { DisplayHeight = 8 };
        list.Add(first, 4);
        list.Add(second, 4);
        list.Add(third, 4);
        // The first object keeps its own offset 5; the second gets 5 + 12 + 4 = 21 and the third
        // 21 + 20 + 4 = 45.
        Assert.Equal(5, list[0].DisplayYOffset);
        Assert.Equal(21, list[1].DisplayYOffset);
        Assert.Equal(45, list[2].DisplayYOffset);
    }
}
