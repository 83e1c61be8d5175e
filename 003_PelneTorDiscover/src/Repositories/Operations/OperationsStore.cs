/*
 * Holds the device operations offered to the user and keeps a shared observable list matched to
 * the ones that can currently run. The typed properties are backed by Lazy values, but the
 * constructor reads each of them while filling the two arrays, so every operation exists once
 * construction ends. InitializeOperations gives every operation the same device list and then
 * rebuilds Operations. Override operations take priority: if any of them can execute, only those
 * are listed, and otherwise the executable regular operations are listed.
 */
using PelneTor.Discover.Operations;
using PelneTor.Discover.Operations.Configuration;
using PelneTor.Discover.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PelneTor.Discover.Repositories.Operations
{
    public class OperationsStore : IOperationsStore
    {
        /// <summary>
        /// Each Lazy field backs one typed property below, and the same instance is returned on
        /// every later access.
        /// </summary>
        private readonly Lazy<CollectKey> _collectKey;
        private readonly Lazy<DeleteKeys> _deleteKeys;
        private readonly Lazy<DevicesLog> _deviceLog;
        private readonly Lazy<ImportConfig> _importConfigOperation;
        private readonly Lazy<KeigaDetails> _keigaDetailsOperation;
        /// <summary>
        /// Regular operations are listed only when no override operation can execute, and on a
        /// first build they are added in this array order.
        /// </summary>
        private readonly IDiscoverOperation[] _operations;
        /// <summary>
        /// Override operations replace the whole regular set whenever at least one of them can
        /// execute.
        /// </summary>
        private readonly IDiscoverOperation[] _overrideOperations;
        private readonly Lazy<Locate> _locate;
        private readonly Lazy<Reboot> _reboot;
        private readonly Lazy<RefreshProperties> _refreshPropertiesOperation;
        private readonly Lazy<ResetToFactoryDefaults> _resetToFactoryOperation;
        private readonly Lazy<SetNetworkProperties> _setNetworkPropertiesOperation;
        private readonly Lazy<SetUsernameAndPassword> _setUsernameAndPassword;
        private readonly Lazy<UpdateFirmware> _updateFirmwareOperation;
        private readonly Lazy<WebConfigure> _webConfigure;
        /// <summary>
        /// BuildList updates this list in place by adding and removing items, so observers get
        /// change notifications instead of a new collection.
        /// </summary>
        public ObservableCollection<IDiscoverOperation> Operations { get; } = new ObservableCollection<IDiscoverOperation>();
        public OperationsStore()
        {
            _setNetworkPropertiesOperation = new Lazy<SetNetworkProperties>(() => new SetNetworkProperties());
            _refreshPropertiesOperation = new Lazy<RefreshProperties>(() => new RefreshProperties());
            _updateFirmwareOperation = new Lazy<UpdateFirmware>(() => new UpdateFirmware());
            _importConfigOperation = new Lazy<ImportConfig>(() => new ImportConfig());
            _resetToFactoryOperation = new Lazy<ResetToFactoryDefaults>(() => new ResetToFactoryDefaults());
            // WebConfigure is the only operation that is constructed with a reference to the store
            // itself.
            _webConfigure = new Lazy<WebConfigure>(() => new WebConfigure(this));
            _reboot = new Lazy<Reboot>(() => new Reboot());
            _deviceLog = new Lazy<DevicesLog>(() => new DevicesLog());
            _locate = new Lazy<Locate>(() => new Locate());
            _deleteKeys = new Lazy<DeleteKeys>(() => new DeleteKeys());
            _setUsernameAndPassword = new Lazy<SetUsernameAndPassword>(() => new SetUsernameAndPassword());
            _collectKey = new Lazy<CollectKey>(() => new CollectKey());
            _keigaDetailsOperation = new Lazy<KeigaDetails>(() => new KeigaDetails());
            // Reading the properties here evaluates their Lazy values, so the array holds the same
            // objects the properties return later. The last six entries are created directly and
            // have no property.
            _operations = new IDiscoverOperation[]
            {
                WebConfigureOperation,
                RefreshPropertiesOperation,
                DeviceLogOperation,
                UpdateFirmwareOperation,
                LocateOperation,
                ImportConfigOperation,
                SetUsernameAndPasswordOperation,
                RebootOperation,
                CollectKeyOperation,
                DeleteKeysOperation,
                ResetToFactoryDefaultsOperation,
                SetNetworkPropertiesOperation,
                new EditInputs(), new EditOutputs(), new SetChannelLevels(), new SetEQ(), new SetSoundmasking(), new AdvancedSettings()
            };
            _overrideOperations = new IDiscoverOperation[]
            {
                KeigaDetailsOperation,
                new KeigaRefreshDetails(),
                new KeigaReboot(),
                new KeigaResetToFactoryDefaults()
            };
        }
        public ResetToFactoryDefaults ResetToFactoryDefaultsOperation => _resetToFactoryOperation.Value;
        public ImportConfig ImportConfigOperation => _importConfigOperation.Value;
        public SetUsernameAndPassword SetUsernameAndPasswordOperation => _setUsernameAndPassword.Value;
        public CollectKey CollectKeyOperation => _collectKey.Value;
        public SetNetworkProperties SetNetworkPropertiesOperation => _setNetworkPropertiesOperation.Value;
        public KeigaDetails KeigaDetailsOperation => _keigaDetailsOperation.Value;
        public RefreshProperties RefreshPropertiesOperation => _refreshPropertiesOperation.Value;
        public UpdateFirmware UpdateFirmwareOperation => _updateFirmwareOperation.Value;
        public WebConfigure WebConfigureOperation => _webConfigure.Value;
        public Reboot RebootOperation => _reboot.Value;
        public DevicesLog DeviceLogOperation => _deviceLog.Value;
        public Locate LocateOperation => _locate.Value;
        public DeleteKeys DeleteKeysOperation => _deleteKeys.Value;
        public IEnumerable<IDiscoverOperation> OverrideOperations => _overrideOperations ?? throw new InvalidOperationException("Call InitializeOperations first");

        public void InitializeOperations(IList<DeviceViewModel> operableDevices)
        {
            // Every operation gets the new device list before BuildList runs, so each CanExecute
            // check there runs after all operations hold that list.
            foreach (var op in _overrideOperations.Concat(_operations))
            {
                op.OperableDevices = operableDevices;
            }
            BuildList();
        }
        private void BuildList()
        {
            var activeOperations = new List<IDiscoverOperation>();
            // CanExecute is called with a null parameter, and its answer decides whether an
            // operation is listed. For example, if only KeigaReboot can execute, Operations ends
            // up holding just that one, whatever the regular operations report.
            var activeOverrideOperations = _overrideOperations.Where(a => a.Command.CanExecute(null)).ToList();
            if (activeOverrideOperations.Any())
            {
                activeOperations.AddRange(activeOverrideOperations);
            }
            else
            {
                var activeOps = _operations.Where(a => a.Command.CanExecute(null)).ToList();
                // When nothing can execute, activeOperations stays empty and the loops below clear
                // Operations.
                if (activeOps.Any())
                {
                    activeOperations.AddRange(activeOps);
                }
            }
            // New items are appended at the end, so an operation that becomes active later appears
            // after those already present, not in array order. ToList takes a snapshot of the
            // query before the collection changes.
            foreach (var newOp in activeOperations.Where(o => !Operations.Contains(o)).ToList())
            {
                Operations.Add(newOp);
            }
            // ToList is needed here because this query reads Operations itself. Removing items
            // while enumerating the live collection would make the enumerator throw.
            foreach (var oldOp in Operations.Where(o => !activeOperations.Contains(o)).ToList())
            {
                Operations.Remove(oldOp);
            }
        }
    }
}
