using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dalveren.WGearCore;
using Xunit;

namespace WGear.Tests
{
    /// <summary>
    /// InterfaceCore called directly (its public Create / Command / CommandSync / Destroy), with TestModule.dll as the only extern.
    /// </summary>
    public class ExternCoreTests
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(ExternCoreTests).Assembly.Location);

        private static List<Dictionary<string, string>> ExternList() => new List<Dictionary<string, string>>
        {
            new Dictionary<string, string> { { "Name", "TestModule" }, { "FileName", "TestModule.dll" }, { "Path", Bin }, { "LibName", "" } }
        };

        [Fact]
        public void PlainObjectInput_HandsTheExternListAndMessageFunctionOver()
        {
            var core = new InterfaceCore();
            Assert.Equal(new[] { "TestModule" }, (string[])core.Create(new { HomePath = Bin, ExternList = ExternList() }));
            Func<object, Task<object>> message = m => Task.FromResult<object>(null);
            Assert.NotNull(core.Command(new { type_command = "OPEN", extern_name = "TestModule", msg_function = message }).Result);
            Assert.Equal("idle", core.Command(new { type_command = "GET", extern_name = "TestModule", method_name = "Mode" }).Result);
            Assert.Equal(WgearError.SUCCESS, core.Destroy(new { HomePath = Bin }));
        }

        [Fact]
        public void UnknownExternAndDestroyOutOfTurn_AnswerWithoutThrowing()
        {
            var core = new InterfaceCore();
            Assert.Equal(WgearError.FAIL_INTERFACE, core.Destroy(new { HomePath = Bin }));   // before Create

            core.Create(new { HomePath = Bin, ExternList = ExternList() });
            foreach (string type in new[] { "GET", "SET", "COMMAND" })
            {
                Assert.Null(core.Command(new { type_command = type, extern_name = "NoSuchExtern", method_name = "Mode", method_params = new object[] { "x" } }).Result);
            }
            Assert.Null(core.CommandSync(new { type_command = "COMMAND", extern_name = "NoSuchExtern", method_name = "Raise" }));

            Assert.Equal(WgearError.SUCCESS, core.Destroy(new { HomePath = Bin }));
            Assert.Equal(WgearError.FAIL_INTERFACE, core.Destroy(new { HomePath = Bin }));
            Assert.Null(core.Command(new { type_command = "CLOSE", extern_name = "TestModule" }).Result);   // the destroyed core is gone
        }
    }
}
