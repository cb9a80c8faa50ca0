/*
 * Checks that asking for the template of the Count member throws KeyNotFoundException instead of
 * returning a template.
 */
using System.Collections.Generic;
using EntitiesResources;

namespace Program.Tests.Resources;

public class ResourceTests
{
    [Fact]
    public void SkeletonTemplate_CountHasNoPath()
    {
        Assert.Throws<KeyNotFoundException>(() =>
            SkeletonTemplateResource.GetSkeletonTemplate(SkeletonTemplateResource.SkeletonTemplateType.Count));
    }

}
