using ArchitectureLayer.Architecture;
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
            Assert.Same(first, EditingAttributeData._GetEditingAttributeData(host.Kernel));
            Assert.Same(first, DataStorageTools._GetDtmData(host.Kernel, "EditingAttributeData"));
            Assert.NotSame(first, EditingAttributeData._GetEditingAttributeData(otherHost.Kernel));
        }

        [Fact]
        public void StoreRulesKeepReadOnlyAndExistingEntries()
        {
            IKernel kernel = new DriveHost().Kernel;
            object readOnlyData = new object(), existing = new object(), other = new object();
            int created = 0;
            IDataParameterLessCreator creator = new DataParameterLessCreatorDefault(() => { created++; return new object(); });

            kernel.ServicesManager.ExecuteInternalService("DtmStorage", TransferType.Store, "ro", readOnlyData, true);
            object[] refused = kernel.ServicesManager.ExecuteInternalService("DtmStorage", TransferType.Store, "ro", other, false);
            kernel.ServicesManager.ExecuteInternalService("DtmStorage", TransferType.GetWithStore, "kept", existing);
            object[] kept = kernel.ServicesManager.ExecuteInternalService("DtmStorage", TransferType.GetWithStore, "kept", other);
            object createdData = DataStorageTools._GetDtmDataWithCreate(kernel, "made", creator);

            Assert.Same(readOnlyData, refused[0]);
            Assert.Same(existing, kept[0]);
            Assert.Same(createdData, DataStorageTools._GetDtmDataWithCreate(kernel, "made", creator));
            Assert.Equal(1, created);
            Assert.Null(DataStorageTools._GetDtmData(kernel, "absent"));
            Assert.Null(DataStorageTools._GetDtmData(null, "made"));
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

            EditingAttributeData._GetEditingAttributeData(host.Kernel).NotifyAttributeEditingStart(attribute);
            Assert.Same(attribute, started);
            Assert.Null(ended);
            editing.NotifyAttributeEditingEnd(attribute);
            Assert.Same(attribute, ended);
        }
    }
}
