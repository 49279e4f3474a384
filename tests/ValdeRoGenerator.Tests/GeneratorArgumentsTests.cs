using System;
using ValdeRo.Generator;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    /// <summary>
    /// The argument lines as the web server's launcher (GeneratorProcessUtil.StartGenerator) and the
    /// parallel generation (PrototypeGenerator.RunProc) write them.
    /// </summary>
    public class GeneratorArgumentsTests
    {
        [Fact]
        public void LauncherArgumentsSelectTheGeneration()
        {
            var mappingId = Guid.NewGuid();
            var pageId = Guid.NewGuid();

            var full = GeneratorArguments.Parse($"{mappingId} basicLinks:True revNum:7 forceFullRegen:True singlePage:{pageId} AllowSinglePageGenerator=False".Split(' '));
            Assert.Equal(mappingId, full.ShortcutMappingId);
            Assert.False(full.CustomLogin);
            Assert.True(full.BasicLinks);
            Assert.Equal(7, full.RevNum);
            Assert.True(full.ForceFullRegen);
            Assert.Equal(pageId, full.SinglePageId);
            Assert.False(full.IsSinglePageProcess);

            var customLogin = GeneratorArguments.Parse($"customlogin:{mappingId} basicLinks:False AllowSinglePageGenerator=True".Split(' '));
            Assert.Equal(mappingId, customLogin.ShortcutMappingId);
            Assert.True(customLogin.CustomLogin);
            Assert.Equal(-1, customLogin.RevNum);
            Assert.False(customLogin.ForceFullRegen);
            Assert.Null(customLogin.SinglePageId);
        }

        [Fact]
        public void ChildProcessArgumentsNameTheWorkList()
        {
            var child = GeneratorArguments.Parse("ab12cd singleproc:0f3e9a1c parentproc:4242 revNum:3".Split(' '));

            Assert.True(child.IsSinglePageProcess);
            Assert.Equal("ab12cd", child.Shortcut);
            Assert.Equal("0f3e9a1c", child.SingleProcName);
            Assert.Equal(4242, child.ParentProcId);
            Assert.Equal(3, child.RevNum);
        }

        [Fact]
        public void MissingOrMalformedTargetIsRejected()
        {
            Assert.Throws<ArgumentException>(() => GeneratorArguments.Parse(new[] { "basicLinks:True", "AllowSinglePageGenerator=True" }));
            Assert.Throws<FormatException>(() => GeneratorArguments.Parse(new[] { "not-a-mapping-id", "basicLinks:True" }));
        }
    }
}
