/*
 * Checks the per-kernel data store. EditingAttributeData is one instance per kernel, which can
 * also be found by its key through DataStorageTools. ServiceTools keeps read-only entries and
 * existing values, and it creates a missing value once per kernel. Each DriveHost brings its own
 * kernel, so a second host gets separate data.
 */
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Services.Common.Common.DataStorageTools;
using ATV71Dtm.Services.Common.Common.DtmStorage;
using DriveStandIn;
using Xunit;

namespace DeviceServices.Common.Tests
{
    public class DtmStorageTests
    {
        [Fact]
        public void EditingAttributeDataIsSharedPerKernel()
        {
            DriveHost host = new DriveHost();
            DriveHost otherHost = new DriveHost();

            EditingAttributeData first = EditingAttributeData._GetEditingAttributeData(host.Kernel);

            Assert.NotNull(first);
            // Repeated lookups on the same kernel return the same object, and the key
            // "EditingAttributeData" finds that object in the generic store too.
            Assert.Same(first, EditingAttributeData._GetEditingAttributeData(host.Kernel));
            Assert.Same(first, DataStorageTools._GetDtmData(host.Kernel, "EditingAttributeData"));
            Assert.NotSame(first, EditingAttributeData._GetEditingAttributeData(otherHost.Kernel));
        }

        [Fact]
        public void StoreRulesKeepReadOnlyAndExistingEntries()
        {
            DriveHost host = new DriveHost();
            ServiceTools tools = host.ServiceTools;
            object readOnlyData = new object(), existing = new object(), other = new object();
            int created = 0;
            IDataParameterLessCreator creator = new DataParameterLessCreatorDefault(() => { created++; return new object(); });

            Assert.True(tools.StoreDtmData("ro", readOnlyData, true));
            // An entry stored with the read-only flag set refuses a later store under the same
            // key, so the original object stays.
            Assert.False(tools.StoreDtmData("ro", other));
            Assert.Same(readOnlyData, tools.GetDtmData("ro"));
            // The WithStore lookups return the value already held under "kept": the first call
            // stores existing, and the second call with other does not replace it.
            Assert.Same(existing, tools.GetDtmDataWithStore("kept", existing));
            Assert.Same(existing, ServiceTools._GetDtmDataWithStore(host.Kernel, "kept", other));
            object createdData = tools.GetDtmDataWithCreate("made", creator);
            Assert.Same(createdData, ServiceTools._GetDtmDataWithCreate(host.Kernel, "made", creator));
            Assert.NotSame(createdData, new DriveHost().ServiceTools.GetDtmDataWithCreate("made", creator));
            // There are exactly two creations, one for each kernel, because the second lookup on
            // the first kernel reused the object it had stored.
            Assert.Equal(2, created);
            Assert.Null(tools.GetDtmData("absent"));
            Assert.Null(ServiceTools._GetDtmData(null, "made"));
        }

        [Fact]
        public void EditingNotificationsReachSubscribers()
        {
            DriveHost host = new DriveHost();
            EditingAttributeData editing = EditingAttributeData._GetEditingAttributeData(host.Kernel);
            var attribute = host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#ACC|ATB#Value");
            object started = null, ended = null;
            editing.attributeEditingStart += a => started = a;
            editing.attributeEditingEnd += a => ended = a;

            // The start is notified through a fresh lookup, yet the handlers added on editing
            // fire, since both lookups give the same per-kernel instance. The end handler stays
            // untouched until its own notify.
            EditingAttributeData._GetEditingAttributeData(host.Kernel).NotifyAttributeEditingStart(attribute);
            Assert.Same(attribute, started);
            Assert.Null(ended);
            editing.NotifyAttributeEditingEnd(attribute);
            Assert.Same(attribute, ended);
        }
    }
}
