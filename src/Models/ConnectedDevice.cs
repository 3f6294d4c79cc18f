using System.Linq;
using System.Net.NetworkInformation;
using MultiSportFirmwareReprogrammer.Interfaces;
using MultiSportFirmwareReprogrammer.Views;
using Microsoft.Practices.Prism.ViewModel;
using Version = System.Version;

namespace MultiSportFirmwareReprogrammer.Models
{
  /// <summary>
  /// Defines a connected device.
  /// </summary>
  public class ConnectedDevice : NotificationObject
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectedDevice"/> class.
    /// </summary>
    public ConnectedDevice()
    {
      // The SubDevices setter moves this subscription to any collection assigned later.
      _subDevices.ItemChanged += SubDevicesItemChanged;
    }

    /// <summary>
    /// Handles the ItemChanged event of the SubDevices instance.
    /// When a subdevice is selected, we want to let the main
    /// device know so that it will also appear to be checked.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="ItemChangedEventArgs"/> instance containing the event data.</param>
    private void SubDevicesItemChanged(object sender, ItemChangedEventArgs e)
    {
      // A subdevice change re-raises IsSelected on the parent so bindings on the parent re-read
      // its checked state.
      RaisePropertyChanged("IsSelected");
    }

    private ICommService _commService;
    private DeviceType _deviceType;
    private bool _isSelected;
    private PhysicalAddress _macAddress;
    private NotifyingObservableCollection<ConnectedDevice> _subDevices = new NotifyingObservableCollection<ConnectedDevice>();
    private Version _version;
    private byte _moduleAddress;

    /// <summary>
    /// Gets or sets the module address (only used for Gen7TimerSBC)
    /// </summary>
    /// <value>The module address.</value>
    public byte ModuleAddress
    {
      get
      {
        return _moduleAddress;
      }
      set
      {
        // Only a real change raises a notification, so repeated writes of the same address do not
        // refresh bindings.
        if (value != _moduleAddress)
        {
          _moduleAddress = value;
          RaisePropertyChanged("ModuleAddress");
        }
      }
    }

    private bool _isExpanded;

    /// <summary>
    /// Gets or sets a value indicating whether this instance is expanded.
    /// </summary>
    /// <value><c>true</c> if this instance is expanded; otherwise, <c>false</c>.</value>
    public bool IsExpanded
    {
      get
      {
        return _isExpanded;
      }
      set
      {
        if (value != _isExpanded)
        {
          _isExpanded = value;
          RaisePropertyChanged("IsExpanded");
        }
      }
    }

    /// <summary>
    /// Gets or sets the communication service.
    /// </summary>
    /// <value>The communication service.</value>
    public ICommService CommService
    {
      get
      {
        return _commService;
      }
      set
      {
        // The check is by reference, so a new but equal PhysicalAddress still raises MacAddress
        // and Description.
        if (ReferenceEquals(_commService, value))
        {
          return;
        }
        _commService = value;
        RaisePropertyChanged("CommService");
      }
    }

    /// <summary>
    /// Gets or sets the type of the device.
    /// </summary>
    /// <value>The type of the device.</value>
    public DeviceType DeviceType
    {
      get
      {
        return _deviceType;
      }
      set
      {
        // Description depends on the device type, because ToString picks the format from it.
        if (_deviceType != value)
        {
          _deviceType = value;
          RaisePropertyChanged("DeviceType");
          RaisePropertyChanged("Description");
          //We need to do a full refesh otherwise the converter doesn't get redone.
          RaisePropertyChanged((string)null);
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is selected.
    /// </summary>
    /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }
      set
      {
        if (_isSelected != value)
        {
          _isSelected = value;
          RaisePropertyChanged("IsSelected");
        }
      }
    }

    /// <summary>
    /// Gets or sets the mac address.
    /// </summary>
    /// <value>The mac address.</value>
    public PhysicalAddress MacAddress
    {
      get
      {
        return _macAddress;
      }
      set
      {
        if (ReferenceEquals(_macAddress, value))
        {
          return;
        }
        _macAddress = value;
        RaisePropertyChanged("MacAddress");
        RaisePropertyChanged("Description");
      }
    }

    /// <summary>
    /// Gets or sets the sub devices.
    /// </summary>
    /// <value>The sub devices.</value>
    public NotifyingObservableCollection<ConnectedDevice> SubDevices
    {
      get
      {
        return _subDevices;
      }
      set
      {
        if (ReferenceEquals(_subDevices, value))
        {
          return;
        }
        if (_subDevices != null)
          _subDevices.ItemChanged -= SubDevicesItemChanged;
        _subDevices = value;
        if (_subDevices != null)
          _subDevices.ItemChanged += SubDevicesItemChanged;
        RaisePropertyChanged("SubDevices");
      }
    }

    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    /// <value>The version.</value>
    public Version Version
    {
      get
      {
        return _version;
      }
      set
      {
        // Version overloads != by value, so assigning an equal Version instance raises nothing.
        if (_version != value)
        {
          _version = value;
          RaisePropertyChanged("Version");
          RaisePropertyChanged("Description");
        }
      }
    }

    private ConnectedDevice _parentDevice;

    /// <summary>
    /// Gets or sets the parent device.
    /// </summary>
    /// <value>The parent device.</value>
    public ConnectedDevice ParentDevice
    {
      get
      {
        return _parentDevice;
      }
      set
      {
        if (ReferenceEquals(value, _parentDevice))
        {
          return;
        }
        _parentDevice = value;
        RaisePropertyChanged("ParentDevice");
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // TableTop and Wa2 omit the module address. Every other type appends "[Mod: n]" with the
      // decimal module address.
      if (_deviceType == DeviceType.TableTop || _deviceType == DeviceType.Wa2)
      {
        if (MacAddress != null)
        {
          // MAC bytes are shown as two-digit upper-case hex joined by hyphens.
          return string.Format("{0} {1} ({2})", _deviceType, Version,
                               string.Join("-", MacAddress.GetAddressBytes().Select(z => z.ToString("X2")).ToArray()));
        }
        else
        {
          return string.Format("{0} {1}", _deviceType, Version);
        }
      }
      else
      {
        if (MacAddress != null)
        {
          return string.Format("{0} {1} ({2})  [Mod: {3}]", _deviceType, Version, string.Join("-", MacAddress.GetAddressBytes().Select(z => z.ToString("X2")).ToArray()), ModuleAddress);
        }
        else
        {
          return string.Format("{0} {1} [Mod: {2}]", _deviceType, Version, ModuleAddress);
        }
      }
    }

    /// <summary>
    /// Gets the description of this device.
    /// </summary>
    public string Description
    {
      // This is ToString, so the setters that change its inputs also raise "Description".
      get
      {
        return ToString();
      }
    }
  }
}
