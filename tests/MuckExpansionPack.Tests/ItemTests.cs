using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class ItemTests
    {
        private readonly ITestOutputHelper output;
        public ItemTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Probe()
        {
            ItemManager manager = ItemContent.Init();
            foreach (var pair in manager.allItems.OrderBy(p => p.Key))
                output.WriteLine(pair.Key + " " + pair.Value.name + " proc=" + pair.Value.processable + " -> " + (pair.Value.processedItem != null ? pair.Value.processedItem.name : ""));
        }
    }
}
