/*
 * Checks ParametersManagerTools, which resolves pipe-separated paths (manager id, then MDL#, CFG#,
 * PRM# and ATB# segments) to elements through a kernel. It also builds full paths from relative
 * ones and reads data type sizes, signedness and typed attribute values. Lookups that cannot
 * resolve give null rather than throwing. The static helpers take the kernel or element as their
 * first argument, while the instance methods use the kernel given to the constructor.
 */
using System;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DriveStandIn;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using Xunit;

namespace DeviceServices.Common.Tests
{
    public class ParametersManagerToolsTests
    {
        /// <summary>
        /// This is the full path of the RAM configuration, and the tests append PRM# and ATB#
        /// segments to it.
        /// </summary>
        private const string Ram = ConstantValues._DriveParametersParametersManagerId + "|MDL#DeviceParameters|CFG#RAM";
        private readonly DriveHost host = new DriveHost();

        [Fact]
        public void LooksUpElementsByFullPath()
        {
            ParametersManagerTools tools = new ParametersManagerTools(host.Kernel);

            IParameter acc = tools.GetParameter(Ram + "|PRM#ACC");
            Assert.Equal("ACC", acc.Id);
            Assert.Same(acc, ParametersManagerTools._GetExistingParameter(host.Kernel, Ram + "|PRM#ACC"));
            Assert.Same(acc.GetAttribute("Value"), tools.GetExistingAttribute(Ram + "|PRM#ACC|ATB#Value"));
            // For ACC, the default value attribute is the same object as its Value attribute.
            Assert.Same(acc.GetAttribute("Value"), tools.GetParameterDefaultValueAttribute(Ram + "|PRM#ACC"));
            Assert.Equal("ACC", ParametersManagerTools._GetParameterMnemo(acc));
            Assert.Equal(3, ParametersManagerTools._GetParameterFunction(acc));
            Assert.Equal(1, ParametersManagerTools._GetParameterFunctionIndex(acc));

            // Logging goes to a memory appender, with the root turned off and the tool's debug
            // logger at Warn, before the null cases run, so any output they log stays in memory.
            BasicConfigurator.Configure(new MemoryAppender());
            ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Off;
            ((Logger)LogManager.GetLogger(ParametersManagerTools._DtmDriveParametersManagerDebugLoggerId).Logger).Level = Level.Warn;
            // A null parameter gives function 0 and index 0 instead of throwing.
            Assert.Equal(0, ParametersManagerTools._GetParameterFunction(null));
            Assert.Equal(0, ParametersManagerTools._GetParameterFunctionIndex(null));
        }

        [Fact]
        public void WrongPathsGiveNull()
        {
            ParametersManagerTools tools = new ParametersManagerTools(host.Kernel);

            Assert.Null(tools.GetParameter(Ram + "|PRM#NOPE"));
            Assert.Null(tools.GetAttribute("unknown#manager|MDL#DeviceParameters"));
            // A path that stops at the parameter is not an attribute, so the attribute lookup
            // gives null.
            Assert.Null(ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#ACC"));
            // The manager id on its own does not resolve to an existing element.
            Assert.Null(ParametersManagerTools._GetExistingElement(host.Kernel, ConstantValues._DriveParametersParametersManagerId));
            Assert.Null(ParametersManagerTools._GetElement(null, Ram));
        }

        [Fact]
        public void BuildsFullPathsForEachPathType()
        {
            IAttribute value = ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#ACC|ATB#Value");

            // Each path type picks the base that the relative part is joined to: ParameterRelative
            // uses the attribute's parameter, ConfigurationRelative its configuration, and
            // ParametersManagerRelative the manager id. For example, ATB#Mnemo from ACC's Value
            // gives Ram|PRM#ACC|ATB#Mnemo.
            Assert.Equal(Ram + "|PRM#ACC|ATB#Mnemo", ParametersManagerTools._GetFullPath(value, "ATB#Mnemo", ParametersManagerTools.PathType.ParameterRelative));
            Assert.Equal(Ram + "|PRM#DEC", ParametersManagerTools._GetFullPath(value, "PRM#DEC", ParametersManagerTools.PathType.ConfigurationRelative));
            Assert.Equal(ConstantValues._DriveParametersParametersManagerId + "|MDL#Other", ParametersManagerTools._GetFullPath(value, "MDL#Other", ParametersManagerTools.PathType.ParametersManagerRelative));
            // FullPath returns the given path unchanged and needs no element, but an empty path
            // gives null.
            Assert.Equal("a|b", ParametersManagerTools._GetFullPath(null, "a|b", ParametersManagerTools.PathType.FullPath));
            Assert.Null(ParametersManagerTools._GetFullPath(value, "", ParametersManagerTools.PathType.FullPath));
            // Starting from the parameter itself rather than an attribute, a parameter-relative
            // path cannot be built, so the result is null.
            Assert.Null(ParametersManagerTools._GetFullPath(value.Parent, "PRM#DEC", ParametersManagerTools.PathType.ParameterRelative));
        }

        [Fact]
        public void SizesAndSignednessFollowTheDataType()
        {
            // Byte size follows the underlying integer type, for mixed and register templates too,
            // and is -1 for text. UInt32 takes 2 words and text takes 0.
            Assert.Equal(2, ParametersManagerTools._GetDataByteSize(new UInt16Type()));
            Assert.Equal(2, ParametersManagerTools._GetDataByteSize(new Mixed.MixedType<Int16>()));
            Assert.Equal(4, ParametersManagerTools._GetDataByteSize(new RegisterDataTypeTemplate<Int32>()));
            Assert.Equal(-1, ParametersManagerTools._GetDataByteSize(new TextType()));
            Assert.Equal(2, ParametersManagerTools._GetDataWordSize(new UInt32Type()));
            Assert.Equal(0, ParametersManagerTools._GetDataWordSize(new TextType()));
            // A null data type counts as signed.
            Assert.True(ParametersManagerTools._IsSignedData(new Int16Type()));
            Assert.False(ParametersManagerTools._IsSignedData(new UInt32Type()));
            Assert.True(ParametersManagerTools._IsSignedData(null));

            // The enumerated CHCF value is two bytes and unsigned.
            IAttribute chcf = ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#CHCF|ATB#Value");
            Assert.Equal(2, ParametersManagerTools._GetDataByteSize(chcf.DataType));
            Assert.False(ParametersManagerTools._IsSignedData(chcf.DataType));
        }

        [Fact]
        public void ReadsAndWritesTypedValues()
        {
            IAttribute acc = ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#ACC|ATB#Value");
            IAttribute spd = ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#SPD|ATB#Value");
            IAttribute opr = ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#OPR|ATB#Value");
            IAttribute nsp = ParametersManagerTools._GetAttribute(host.Kernel, Ram + "|PRM#NSP|ATB#Value");

            Assert.True(ParametersManagerTools._SetAttributeUShortValue(acc, 45));
            Assert.Equal((ushort)45, ParametersManagerTools._GetAttributeUShortValue(acc));
            Assert.True(spd.ChangeFrom(null, -1));
            // Reading -1 as a ushort gives 65535, which is the same 16 bits read without a sign.
            Assert.Equal((short)-1, ParametersManagerTools._GetAttributeShortValue(spd));
            Assert.Equal((ushort)65535, ParametersManagerTools._GetAttributeUShortValue(spd));
            Assert.True(opr.ChangeFrom(null, -70000));
            // -70000 does not fit in a ushort, so the ushort read gives 0 while the int read keeps
            // the value.
            Assert.Equal(0, ParametersManagerTools._GetAttributeUShortValue(opr));
            Assert.Equal(-70000, ParametersManagerTools._GetAttributeIntValue(opr));
            Assert.True(nsp.ChangeFromString(null, "70000"));
            // A value set from the string "70000" reads back as 70000u, and ACC's 45 widens to
            // 45u.
            Assert.Equal(70000u, ParametersManagerTools._GetAttributeUIntValue(nsp));
            Assert.Equal(45u, ParametersManagerTools._GetAttributeUIntValue(acc));
            // A null attribute cannot be set, so the call gives false.
            Assert.False(ParametersManagerTools._SetAttributeUShortValue(null, 1));
        }

        [Fact]
        public void GivesTheCodeOfAnEnumValue()
        {
            IParameter chcf = ParametersManagerTools._GetParameter(host.Kernel, Ram + "|PRM#CHCF");

            // Value 2 of CHCF's enumeration has the code SEP, and an unlisted value gives null.
            // Asking with Int16 when the value type is UInt16 throws InvalidCastException.
            Assert.Equal("SEP", ParametersManagerTools._GetCodeOfEnumParameterValue<UInt16>(chcf, 2));
            Assert.Null(ParametersManagerTools._GetCodeOfEnumParameterValue<UInt16>(chcf, 9));
            Assert.Throws<InvalidCastException>(() => ParametersManagerTools._GetCodeOfEnumParameterValue<Int16>(chcf, 2));
        }
    }
}
