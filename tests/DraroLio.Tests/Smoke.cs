using Xunit;
namespace DraroLio.Tests { public class Smoke { [Fact] public void Works() { Assert.Equal("1.0.0", DraroLio.Updater.InstalledVersion); } } }
