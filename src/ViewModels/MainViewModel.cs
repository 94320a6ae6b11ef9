/*
 * Drives the main window of a WPF tool that controls a USB HID device's lighting effects, fan
 * levels and an audio-driven music mode, and shows fan readings and PC temperatures. Property
 * setters and command handlers build packets such as LightMode, SystemStatus, FanStatus,
 * MusicModeCmd and VersionCmd. Send puts them in _sendPackets for a background loop that merges
 * runs and writes them through SendIm; SendIm writes a packet directly on a worker pool. Device
 * replies go from Myhid_DataReceived into _protocol, and the handlers registered in Init update
 * fan, speed and version fields, with fan changes applied on the UI dispatcher. A 2-second timer
 * reads temperatures, runs the smart fan logic, saves the profile and reports status. Nothing
 * reaches the device until Init has run after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WELRALIX_Tools;
using log4net;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OpenHardwareMonitor.Hardware;
using Splash.IO.PORTS;
using BRIRIRO.Models;

namespace BRIRIRO.ViewModels
{
    /// <summary>
    /// View model bound to MainWindow that holds every bindable value and command. Its fields are
    /// touched from the UI thread, from timer work posted to the dispatcher, from the background
    /// sender task, from pool work items in SendIm, and from audio capture callbacks.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {


        /// <summary>
        /// Tab positions compared against MyTabSelectedIndex. The tab setter,
        /// OnLanguageCommandClicked and Timer_Elapsed use them to choose the background image and
        /// the per-tab actions, so they must follow the tab order in the view.
        /// </summary>
        private const int INDEX_SYS = 0;
        private const int INDEX_LIGHT = 1;
        private const int INDEX_FAN = 2;
        private const int INDEX_QSMART = 3;
        /// <summary>
        /// Guards _sendPackets. Send, the Speed and HexColorValue setters and the draining part of
        /// the sender loop all take it. It is static, so it is shared by every instance.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Serializes the whole block of setting writes in SaveProfile. The timer, close and
        /// fan-level paths all call SaveProfile.
        /// </summary>
        private static object cfgLocker = new object();


        // Constructor

        private MainWindow _win;
        private ILog log;
        /// <summary>
        /// Created in Init with a 2000 ms interval. Its Elapsed event runs off the UI thread, so
        /// Timer_Elapsed posts all of its work to the window dispatcher.
        /// </summary>
        System.Timers.Timer timerCpu;
        /// <summary>
        /// Only "zh-CN" is treated specially. Any other value selects the English effect names, and
        /// the value is also the folder name for the tab background images.
        /// </summary>
        private string _language = "en-US";

       
        /// <summary>
        /// Only wires each command to its handler. No device, timer, capture or profile work
        /// happens until Init is called. Init, LoadDefaultLanguage and the dispatcher calls use win
        /// without a null check, so a real window must be passed before Init runs.
        /// </summary>
        public MainViewModel(MainWindow win, ILog logger)
        {
            _win = win;
            this.log = logger;
            TabSystemCommand = new RelayCommand(OnTabSystemCommandClicked);
            TabLightCommand = new RelayCommand(OnTabLightCommandClicked);
            TabFanCommand = new RelayCommand(OnTabFanCommandClicked);
            TabQsmartCommand = new RelayCommand(OnTabQsmartCommandClicked);
            MinCommand = new RelayCommand(OnMinCommandClicked);
            CloseCommand = new RelayCommand(OnCloseCommandClicked);
            InformationCommand = new RelayCommand(OnInfoCommandClicked);
            LanguageCommand = new RelayCommand(OnLanguageCommandClicked);
            LowCommand = new RelayCommand(OnLowCommandClicked);
            MuteCommand = new RelayCommand(OnMuteCommandClicked);
            NormalCommand = new RelayCommand(OnNormalCommandClicked);
            HighCommand = new RelayCommand(OnHighCommandClicked);
        }

        /// <summary>
        /// The setter only raises the change. OnLanguageCommandClicked and Init reload the window
        /// strings, the background image and the effect names themselves after changing it.
        /// </summary>
        public string Language
        {
            get { return _language; }
            set
            {
                if (string.Equals(_language, value, StringComparison.Ordinal))
                    return;
                _language = value;
                RaisePropertyChanged(() => Language);
            }
        }

        private bool _isSmartWarningShowed;
        /// <summary>
        /// Set by the tab handlers. It is true on the light and fan tabs while smart mode is on,
        /// and false on the system and Q-smart tabs whatever the mode.
        /// </summary>
        public bool IsSmartWarningShowed
        {
            get { return _isSmartWarningShowed; }
            set
            {
                if (_isSmartWarningShowed == value)
                    return;
                _isSmartWarningShowed = value;
                RaisePropertyChanged(() => IsSmartWarningShowed);
            }
        }


        private string _version;
        /// <summary>
        /// Filled by the version reply handler registered in Init with the 24-byte device string.
        /// OnInfoCommandClicked shows it.
        /// </summary>
        public string Version
        {
            get { return _version; }
            set
            {
                if (string.Equals(_version, value, StringComparison.Ordinal))
                    return;
                _version = value;
                RaisePropertyChanged(() => Version);
            }
        }

        bool _isMusicModeChecked;
        /// <summary>
        /// Turning it on greys out both the speed and color controls and sends a LightMode with
        /// mode byte 0x10, carrying the current color and speed. The app then starts loopback audio
        /// capture, whose level packets follow. Turning it off stops capture and resends the
        /// selected effect. IsSmart also flips this property to pause music mode. Init writes the
        /// field directly, so startup starts no capture and sends no packet.
        /// </summary>
        public bool IsMusicModeChecked
        {
            get { return _isMusicModeChecked; }
            set
            {
                if (_isMusicModeChecked == value)
                    return;
                _isMusicModeChecked = value;
                RaisePropertyChanged(() => IsMusicModeChecked);

                if (_isMusicModeChecked)
                {
                    ApplyEffectUI(false, false);
                    int r = DataHelper.ConvertHexString2D2(HexColorValue.Substring(0, 2));
                    int g = DataHelper.ConvertHexString2D2(HexColorValue.Substring(2, 2));
                    int b = DataHelper.ConvertHexString2D2(HexColorValue.Substring(4, 2));
                    LightMode sendPacket = new LightMode(0x10, 0, (byte)r, (byte)g, (byte)b, (byte)Speed);
                    // SendIm hands the mode packet straight to the worker pool. Capture level
                    // packets travel through the queue and its 100 ms wait, so the mode switch is
                    // issued before them.
                    SendIm(sendPacket);
                    OnMusicModeStartClicked();
                }
                else
                {
                    // Capture is stopped and the off command queued before the effect packet.
                    // Restoring the effect also puts the speed and color controls back to that
                    // effect's state.
                    OnMusicModeStopClicked();
                    ChangeEffect(EffectIndex);
                }
            }
        }




        #region Ui Bind

        /// <summary>
        /// Each fan has two foreground brushes set only by SetFan. Both are black when the fan's
        /// type byte is 0; otherwise the first is blue and the second white. The remaining Fan*Fg*
        /// properties follow the same pattern for fans 2 to 8.
        /// </summary>
        private SolidColorBrush _fan1Fg1;
        public SolidColorBrush Fan1Fg1
        {
            get { return _fan1Fg1; }
            set
            {
                if (Equals(_fan1Fg1, value))
                    return;
                _fan1Fg1 = value;
                RaisePropertyChanged(() => Fan1Fg1);
            }
        }

        private SolidColorBrush _fan1Fg2;
        public SolidColorBrush Fan1Fg2
        {
            get { return _fan1Fg2; }
            set
            {
                if (Equals(_fan1Fg2, value))
                    return;
                _fan1Fg2 = value;
                RaisePropertyChanged(() => Fan1Fg2);
            }
        }

        private SolidColorBrush _fan2Fg1;
        public SolidColorBrush Fan2Fg1
        {
            get { return _fan2Fg1; }
            set
            {
                if (Equals(_fan2Fg1, value))
                    return;
                _fan2Fg1 = value;
                RaisePropertyChanged(() => Fan2Fg1);
            }
        }

        private SolidColorBrush _fan2Fg2;
        public SolidColorBrush Fan2Fg2
        {
            get { return _fan2Fg2; }
            set
            {
                if (Equals(_fan2Fg2, value))
                    return;
                _fan2Fg2 = value;
                RaisePropertyChanged(() => Fan2Fg2);
            }
        }

        private SolidColorBrush _fan3Fg1;
        public SolidColorBrush Fan3Fg1
        {
            get { return _fan3Fg1; }
            set
            {
                if (Equals(_fan3Fg1, value))
                    return;
                _fan3Fg1 = value;
                RaisePropertyChanged(() => Fan3Fg1);
            }
        }

        private SolidColorBrush _fan3Fg2;
        public SolidColorBrush Fan3Fg2
        {
            get { return _fan3Fg2; }
            set
            {
                if (Equals(_fan3Fg2, value))
                    return;
                _fan3Fg2 = value;
                RaisePropertyChanged(() => Fan3Fg2);
            }
        }

        private SolidColorBrush _fan4Fg1;
        public SolidColorBrush Fan4Fg1
        {
            get { return _fan4Fg1; }
            set
            {
                if (Equals(_fan4Fg1, value))
                    return;
                _fan4Fg1 = value;
                RaisePropertyChanged(() => Fan4Fg1);
            }
        }

        private SolidColorBrush _fan4Fg2;
        public SolidColorBrush Fan4Fg2
        {
            get { return _fan4Fg2; }
            set
            {
                if (Equals(_fan4Fg2, value))
                    return;
                _fan4Fg2 = value;
                RaisePropertyChanged(() => Fan4Fg2);
            }
        }

        private SolidColorBrush _fan5Fg1;
        public SolidColorBrush Fan5Fg1
        {
            get { return _fan5Fg1; }
            set
            {
                if (Equals(_fan5Fg1, value))
                    return;
                _fan5Fg1 = value;
                RaisePropertyChanged(() => Fan5Fg1);
            }
        }

        private SolidColorBrush _fan5Fg2;
        public SolidColorBrush Fan5Fg2
        {
            get { return _fan5Fg2; }
            set
            {
                if (Equals(_fan5Fg2, value))
                    return;
                _fan5Fg2 = value;
                RaisePropertyChanged(() => Fan5Fg2);
            }
        }

        private SolidColorBrush _fan6Fg1;
        public SolidColorBrush Fan6Fg1
        {
            get { return _fan6Fg1; }
            set
            {
                if (Equals(_fan6Fg1, value))
                    return;
                _fan6Fg1 = value;
                RaisePropertyChanged(() => Fan6Fg1);
            }
        }

        private SolidColorBrush _fan6Fg2;
        public SolidColorBrush Fan6Fg2
        {
            get { return _fan6Fg2; }
            set
            {
                if (Equals(_fan6Fg2, value))
                    return;
                _fan6Fg2 = value;
                RaisePropertyChanged(() => Fan6Fg2);
            }
        }

        private SolidColorBrush _fan7Fg1;
        public SolidColorBrush Fan7Fg1
        {
            get { return _fan7Fg1; }
            set
            {
                if (Equals(_fan7Fg1, value))
                    return;
                _fan7Fg1 = value;
                RaisePropertyChanged(() => Fan7Fg1);
            }
        }

        private SolidColorBrush _fan7Fg2;
        public SolidColorBrush Fan7Fg2
        {
            get { return _fan7Fg2; }
            set
            {
                if (Equals(_fan7Fg2, value))
                    return;
                _fan7Fg2 = value;
                RaisePropertyChanged(() => Fan7Fg2);
            }
        }

        private SolidColorBrush _fan8Fg1;
        public SolidColorBrush Fan8Fg1
        {
            get { return _fan8Fg1; }
            set
            {
                if (Equals(_fan8Fg1, value))
                    return;
                _fan8Fg1 = value;
                RaisePropertyChanged(() => Fan8Fg1);
            }
        }

        private SolidColorBrush _fan8Fg2;
        public SolidColorBrush Fan8Fg2
        {
            get { return _fan8Fg2; }
            set
            {
                if (Equals(_fan8Fg2, value))
                    return;
                _fan8Fg2 = value;
                RaisePropertyChanged(() => Fan8Fg2);
            }
        }



        /// <summary>
        /// Hidden when the fan's type byte from the device is 0, Visible otherwise. SetFan sets
        /// this first and then picks the brushes from it, so the two always agree.
        /// </summary>
        private Visibility _visFan1;
        public Visibility VisFan1
        {
            get { return _visFan1; }
            set
            {
                if (_visFan1 == value)
                    return;
                _visFan1 = value;
                RaisePropertyChanged(() => VisFan1);
            }
        }

        private Visibility _visFan2;
        public Visibility VisFan2
        {
            get { return _visFan2; }
            set
            {
                if (_visFan2 == value)
                    return;
                _visFan2 = value;
                RaisePropertyChanged(() => VisFan2);
            }
        }

        private Visibility _visFan3;
        public Visibility VisFan3
        {
            get { return _visFan3; }
            set
            {
                if (_visFan3 == value)
                    return;
                _visFan3 = value;
                RaisePropertyChanged(() => VisFan3);
            }
        }

        private Visibility _visFan4;
        public Visibility VisFan4
        {
            get { return _visFan4; }
            set
            {
                if (_visFan4 == value)
                    return;
                _visFan4 = value;
                RaisePropertyChanged(() => VisFan4);
            }
        }

        private Visibility _visFan5;
        public Visibility VisFan5
        {
            get { return _visFan5; }
            set
            {
                if (_visFan5 == value)
                    return;
                _visFan5 = value;
                RaisePropertyChanged(() => VisFan5);
            }
        }

        private Visibility _visFan6;
        public Visibility VisFan6
        {
            get { return _visFan6; }
            set
            {
                if (_visFan6 == value)
                    return;
                _visFan6 = value;
                RaisePropertyChanged(() => VisFan6);
            }
        }

        private Visibility _visFan7;
        public Visibility VisFan7
        {
            get { return _visFan7; }
            set
            {
                if (_visFan7 == value)
                    return;
                _visFan7 = value;
                RaisePropertyChanged(() => VisFan7);
            }
        }

        private Visibility _visFan8;
        public Visibility VisFan8
        {
            get { return _visFan8; }
            set
            {
                if (_visFan8 == value)
                    return;
                _visFan8 = value;
                RaisePropertyChanged(() => VisFan8);
            }
        }

        /// <summary>
        /// Holds num * 10 + type from SetFan. SetFan rejects types above 4, so the tens digit is
        /// the fan number and the units digit the type: fan 3 with type 2 gives 32.
        /// </summary>
        private int _fan1;
        public int Fan1
        {
            get { return _fan1; }
            set
            {
                if (_fan1 == value)
                    return;
                _fan1 = value;
                RaisePropertyChanged(() => Fan1);
            }
        }

        private int _fan2;
        public int Fan2
        {
            get { return _fan2; }
            set
            {
                if (_fan2 == value)
                    return;
                _fan2 = value;
                RaisePropertyChanged(() => Fan2);
            }
        }

        private int _fan3;
        public int Fan3
        {
            get { return _fan3; }
            set
            {
                if (_fan3 == value)
                    return;
                _fan3 = value;
                RaisePropertyChanged(() => Fan3);
            }
        }

        private int _fan4;
        public int Fan4
        {
            get { return _fan4; }
            set
            {
                if (_fan4 == value)
                    return;
                _fan4 = value;
                RaisePropertyChanged(() => Fan4);
            }
        }

        private int _fan5;
        public int Fan5
        {
            get { return _fan5; }
            set
            {
                if (_fan5 == value)
                    return;
                _fan5 = value;
                RaisePropertyChanged(() => Fan5);
            }
        }

        private int _fan6;
        public int Fan6
        {
            get { return _fan6; }
            set
            {
                if (_fan6 == value)
                    return;
                _fan6 = value;
                RaisePropertyChanged(() => Fan6);
            }
        }

        private int _fan7;
        public int Fan7
        {
            get { return _fan7; }
            set
            {
                if (_fan7 == value)
                    return;
                _fan7 = value;
                RaisePropertyChanged(() => Fan7);
            }
        }

        private int _fan8;
        public int Fan8
        {
            get { return _fan8; }
            set
            {
                if (_fan8 == value)
                    return;
                _fan8 = value;
                RaisePropertyChanged(() => Fan8);
            }
        }

        /// <summary>
        /// Radio-button flags for the four manual levels: 1 low, 2 mute, 3 normal, 4 high. The same
        /// numbering is used by FanSpeedIndex, the four level commands and the fan reply. Entering
        /// smart mode clears all four.
        /// </summary>
        private bool _rbLowChecked;
        public bool rbLowChecked
        {
            get { return _rbLowChecked; }
            set
            {
                if (_rbLowChecked == value)
                    return;
                _rbLowChecked = value;
                RaisePropertyChanged(() => rbLowChecked);
            }
        }
        private bool _rbMuteChecked;
        public bool rbMuteChecked
        {
            get { return _rbMuteChecked; }
            set
            {
                if (_rbMuteChecked == value)
                    return;
                _rbMuteChecked = value;
                RaisePropertyChanged(() => rbMuteChecked);
            }
        }
        private bool _rbNormalChecked;
        public bool rbNormalChecked
        {
            get { return _rbNormalChecked; }
            set
            {
                if (_rbNormalChecked == value)
                    return;
                _rbNormalChecked = value;
                RaisePropertyChanged(() => rbNormalChecked);
            }
        }
        private bool _rbHighChecked;
        public bool rbHighChecked
        {
            get { return _rbHighChecked; }
            set
            {
                if (_rbHighChecked == value)
                    return;
                _rbHighChecked = value;
                RaisePropertyChanged(() => rbHighChecked);
            }
        }

        /// <summary>
        /// Current fan level, sent in every SystemStatus packet. It is written by the manual level
        /// commands, by LoadProfile, by the fan reply handler outside smart mode, and by the smart
        /// branch of Timer_Elapsed while smart mode is on.
        /// </summary>
        private int _fanSpeedIndex;
        public int FanSpeedIndex
        {
            get
            {
                return _fanSpeedIndex;
            }
            set
            {
                if (_fanSpeedIndex == value)
                    return;

                // Only 1..4 are applied. Any other value leaves the index unchanged. Each level
                // sets its own radio flag outside smart mode, where the manual buttons stay clear;
                // the others are not cleared here and rely on the radio-button group in the view.
                switch (value)
                {
                    case 1:
                        {
                            rbLowChecked = !IsSmart;
                            _fanSpeedIndex = value;
                            RaisePropertyChanged(() => FanSpeedIndex);
                            break;
                        }
                    case 2:
                        {
                            rbMuteChecked = !IsSmart;
                            _fanSpeedIndex = value;
                            RaisePropertyChanged(() => FanSpeedIndex);
                            break;
                        }
                    case 3:
                        {
                            rbNormalChecked = !IsSmart;
                            _fanSpeedIndex = value;
                            RaisePropertyChanged(() => FanSpeedIndex);
                            break;
                        }

                    case 4:
                        {
                            rbHighChecked = !IsSmart;
                            _fanSpeedIndex = value;
                            RaisePropertyChanged(() => FanSpeedIndex);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The user's last manual level. The level commands and LoadProfile set it together with
        /// FanSpeedIndex, and it is saved under its own property name. IsSmart restores
        /// FanSpeedIndex from it when smart mode ends, because the timer overwrites FanSpeedIndex
        /// while smart mode is on.
        /// </summary>
        private int _oldFanSpeedIndex;
        public int OldFanSpeedIndex
        {
            get { return _oldFanSpeedIndex; }
            set
            {
                if (_oldFanSpeedIndex == value)
                    return;
                _oldFanSpeedIndex = value;
                RaisePropertyChanged(() => OldFanSpeedIndex);
            }
        }


        /// <summary>
        /// Speed text for each fan as bound in the view. It is either the decimal reading from the
        /// fan reply or "---" from StrSpeed. The other FanSpeed properties follow the same pattern.
        /// </summary>
        private string _fanSpeed1;
        public string FanSpeed1
        {
            get { return _fanSpeed1; }
            set
            {
                if (string.Equals(_fanSpeed1, value, StringComparison.Ordinal))
                    return;
                _fanSpeed1 = value;
                RaisePropertyChanged(() => FanSpeed1);
            }
        }


        private string _fanSpeed2;
        public string FanSpeed2
        {
            get { return _fanSpeed2; }
            set
            {
                if (string.Equals(_fanSpeed2, value, StringComparison.Ordinal))
                    return;
                _fanSpeed2 = value;
                RaisePropertyChanged(() => FanSpeed2);
            }
        }


        private string _fanSpeed3;
        public string FanSpeed3
        {
            get { return _fanSpeed3; }
            set
            {
                if (string.Equals(_fanSpeed3, value, StringComparison.Ordinal))
                    return;
                _fanSpeed3 = value;
                RaisePropertyChanged(() => FanSpeed3);
            }
        }


        private string _fanSpeed4;
        public string FanSpeed4
        {
            get { return _fanSpeed4; }
            set
            {
                if (string.Equals(_fanSpeed4, value, StringComparison.Ordinal))
                    return;
                _fanSpeed4 = value;
                RaisePropertyChanged(() => FanSpeed4);
            }
        }


        private string _fanSpeed5;
        public string FanSpeed5
        {
            get { return _fanSpeed5; }
            set
            {
                if (string.Equals(_fanSpeed5, value, StringComparison.Ordinal))
                    return;
                _fanSpeed5 = value;
                RaisePropertyChanged(() => FanSpeed5);
            }
        }


        private string _fanSpeed6;
        public string FanSpeed6
        {
            get { return _fanSpeed6; }
            set
            {
                if (string.Equals(_fanSpeed6, value, StringComparison.Ordinal))
                    return;
                _fanSpeed6 = value;
                RaisePropertyChanged(() => FanSpeed6);
            }
        }


        private string _fanSpeed7;
        public string FanSpeed7
        {
            get { return _fanSpeed7; }
            set
            {
                if (string.Equals(_fanSpeed7, value, StringComparison.Ordinal))
                    return;
                _fanSpeed7 = value;
                RaisePropertyChanged(() => FanSpeed7);
            }
        }


        private string _fanSpeed8;
        public string FanSpeed8
        {
            get { return _fanSpeed8; }
            set
            {
                if (string.Equals(_fanSpeed8, value, StringComparison.Ordinal))
                    return;
                _fanSpeed8 = value;
                RaisePropertyChanged(() => FanSpeed8);
            }
        }


        /// <summary>
        /// Set only through ApplyEffectUI. HexColorValue sends a light packet only while this is
        /// true, so a color picked under an effect that ignores color is stored and saved but not
        /// sent until an effect change carries it.
        /// </summary>
        private bool _enableColor;
        public bool EnableColor
        {
            get { return _enableColor; }
            set
            {
                if (_enableColor == value)
                    return;
                _enableColor = value;
                RaisePropertyChanged(() => EnableColor);
            }
        }

        private bool _enableSpeed;
        public bool EnableSpeed
        {
            get { return _enableSpeed; }
            set
            {
                if (_enableSpeed == value)
                    return;
                _enableSpeed = value;
                RaisePropertyChanged(() => EnableSpeed);
            }
        }


        /// <summary>
        /// Set only by ApplyEffectUI: 1.0 while the matching control is enabled, otherwise 0.3 for
        /// color and 0.2 for speed. Disabled controls are dimmed, not hidden.
        /// </summary>
        private float _colorOpacity;
        public float ColorOpacity
        {
            get { return _colorOpacity; }
            set
            {
                if (_colorOpacity == value)
                    return;
                _colorOpacity = value;
                RaisePropertyChanged(() => ColorOpacity);
            }
        }

        private float _speedOpacity;
        public float SpeedOpacity
        {
            get { return _speedOpacity; }
            set
            {
                if (_speedOpacity == value)
                    return;
                _speedOpacity = value;
                RaisePropertyChanged(() => SpeedOpacity);
            }
        }

        /// <summary>
        /// Records that entering smart mode switched music mode off. When smart mode ends, music
        /// mode is turned back on instead of the plain effect being resent.
        /// </summary>
        private bool tempDisableMusic = false;

        private bool _isSmart;
        /// <summary>
        /// Smart mode lets Timer_Elapsed pick the fan level and a light color from CpuTemp on every
        /// tick. Entering it pauses music mode and clears the manual buttons. Leaving it undoes
        /// both steps and reports the restored level to the device.
        /// </summary>
        public bool IsSmart
        {
            get
            {
                return _isSmart;
            }
            set
            {
                if (_isSmart == value)
                    return;
                _isSmart = value;
                RaisePropertyChanged(() => IsSmart);

                // Leaving smart mode: clear the smart indicators, resume music mode if smart mode
                // had paused it or else restore the user's effect, then put back the manual fan
                // level saved in OldFanSpeedIndex.
                if (!_isSmart)
                {
                    SetQSmartFanStatus(0);

                    if (tempDisableMusic)
                    {
                        tempDisableMusic = false;
                        IsMusicModeChecked = true;
                    }
                    else
                        ChangeEffect(EffectIndex);
                    // Spaces the effect packet apart from the status packet that follows.
                    Thread.Sleep(100);

                    // All manual fan buttons were cleared in smart mode, so the setter must run
                    // even when the smart level equals the saved one.
                    _fanSpeedIndex = 0;
                    FanSpeedIndex = this.OldFanSpeedIndex;
                    log.Debug(string.Format("set Fan type : {0}", this.FanSpeedIndex));

                    // Reports the restored manual level with smart flag 0 through the queue. It
                    // follows the effect packet and the 100 ms gap above.
                    SystemStatus sp = new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart));
                    Send(sp);
                }
                else
                {
                    // Music mode is paused because smart mode drives the lights itself with mode
                    // byte 0x11 on each tick. Setting IsMusicModeChecked false stops capture and
                    // sends the effect packet.
                    if (IsMusicModeChecked)
                    {
                        tempDisableMusic = true;
                        IsMusicModeChecked = false;
                    }

                    rbLowChecked = rbHighChecked = rbNormalChecked = rbMuteChecked = false;
                }
            }
        }

        /// <summary>
        /// Makes at most one of the three smart indicators true. 0 clears all three, and 2, 3 and 4
        /// light mute, normal and high. 1 and any other value leave them as they were.
        /// Timer_Elapsed passes the same level it puts into FanSpeedIndex.
        /// </summary>
        private void SetQSmartFanStatus(byte index)
        {
            switch (index)
            {
                case 0:
                    SmartMute = SmartNormal = SmartHigh = false;
                    break;
                case 1:
                    break;
                case 2:
                    SmartMute = true;
                    SmartHigh = SmartNormal = false;
                    break;
                case 3:
                    SmartNormal = true;
                    SmartHigh = SmartMute = false;
                    break;
                case 4:
                    SmartHigh = true;
                    SmartMute = SmartNormal = false;
                    break;
            }
        }



        /// <summary>
        /// Indicators for the level that smart mode chose. They have no side effects and are
        /// written only by SetQSmartFanStatus and by Init.
        /// </summary>
        private bool _smartMute;
        public bool SmartMute
        {
            get { return _smartMute; }
            set
            {
                if (_smartMute == value)
                    return;
                _smartMute = value;
                RaisePropertyChanged(() => SmartMute);
            }
        }

        private bool _smartNormal;
        public bool SmartNormal
        {
            get { return _smartNormal; }
            set
            {
                if (_smartNormal == value)
                    return;
                _smartNormal = value;
                RaisePropertyChanged(() => SmartNormal);
            }
        }


        private bool _smartHigh;
        public bool SmartHigh
        {
            get { return _smartHigh; }
            set
            {
                if (_smartHigh == value)
                    return;
                _smartHigh = value;
                RaisePropertyChanged(() => SmartHigh);
            }
        }

        /// <summary>
        /// Status line holding either the last successfully written packet as hex with the time, or
        /// a device message. SendIm sets it from a pool thread, not from the UI thread.
        /// </summary>
        private string _info;
        public string Info
        {
            get { return _info; }
            set
            {
                if (string.Equals(_info, value, StringComparison.Ordinal))
                    return;
                _info = value;
                RaisePropertyChanged(() => Info);
            }
        }

        /// <summary>
        /// The last received report as hex with the time. It is set from the HID receive event each
        /// time data arrives.
        /// </summary>
        private string _debugInfo;
        public string DebugInfo
        {
            get { return _debugInfo; }
            set
            {
                if (string.Equals(_debugInfo, value, StringComparison.Ordinal))
                    return;
                _debugInfo = value;
                RaisePropertyChanged(() => DebugInfo);
            }
        }

        private string _myText;
        public string MyText
        {
            get { return _myText; }
            set
            {
                if (string.Equals(_myText, value, StringComparison.Ordinal))
                    return;
                _myText = value;
                RaisePropertyChanged(() => MyText);
            }
        }

        /// <summary>
        /// Changing the tab reloads that tab's background image for the current language and runs
        /// its handler, so selecting the fan tab also queues a FanStatus request. Init writes
        /// _tabIndex directly, which skips the handler at startup.
        /// </summary>
        private int _tabIndex;
        public int MyTabSelectedIndex
        {
            get { return _tabIndex; }
            set
            {
                if (_tabIndex == value)
                    return;
                _tabIndex = value;
                RaisePropertyChanged(() => MyTabSelectedIndex);

                switch (_tabIndex)
                {
                    case INDEX_SYS:
                        OnTabSystemCommandClicked();
                        break;
                    case INDEX_LIGHT:
                        OnTabLightCommandClicked();
                        break;
                    case INDEX_FAN:
                        OnTabFanCommandClicked();
                        break;
                    case INDEX_QSMART:
                        OnTabQsmartCommandClicked();
                        break;
                }
            }
        }

        private ImageSource _imgBg;
        public ImageSource ImgBg
        {
            get { return _imgBg; }
            set
            {
                if (Equals(_imgBg, value))
                    return;
                _imgBg = value;
                RaisePropertyChanged(() => ImgBg);
            }
        }

        /// <summary>
        /// Degrees read by OpenHardwareMonitor and rounded to an int. It is updated only by
        /// readings above 0, so the last good value stays. It is the only input that the smart
        /// logic uses to choose a level.
        /// </summary>
        private int _cpuTemp;
        public int CpuTemp
        {
            get { return _cpuTemp; }
            set
            {
                if (_cpuTemp == value)
                    return;
                _cpuTemp = value;
                RaisePropertyChanged(() => CpuTemp);
            }
        }

        /// <summary>
        /// Fed by temperature sensors on both GpuAti and GpuNvidia hardware. With several sensors
        /// or cards, the last positive reading in the loop's order wins on each tick. HddTemp is
        /// filled the same way from disk sensors.
        /// </summary>
        private int _gpuTemp;
        public int GpuTemp
        {
            get { return _gpuTemp; }
            set
            {
                if (_gpuTemp == value)
                    return;
                _gpuTemp = value;
                RaisePropertyChanged(() => GpuTemp);
            }
        }


        private int _hddTemp;
        public int HddTemp
        {
            get { return _hddTemp; }
            set
            {
                if (_hddTemp == value)
                    return;
                _hddTemp = value;
                RaisePropertyChanged(() => HddTemp);
            }
        }

        /// <summary>
        /// Effect names bound to the effect picker. It holds one of the two _listModels entries
        /// chosen by language, and position n in it is effect n, as used by EffectIndex.
        /// </summary>
        private List<MyModel> _myModels;
        public List<MyModel> MyModels
        {
            get { return _myModels; }
            set
            {
                if (Equals(_myModels, value))
                    return;
                _myModels = value;
                RaisePropertyChanged(() => MyModels);
            }
        }



        /// <summary>
        /// Starts at 20 until LoadProfile replaces it; the stored setting falls back to "50". Each
        /// change queues a LightMode with mode EffectIndex + 1 and the current color. Dragging a
        /// slider therefore produces a run of same-type packets that the sender loop merges into
        /// the last one.
        /// </summary>
        private int _speed = 20;
        public int Speed
        {
            get { return _speed; }
            set
            {
                if (_speed == value)
                    return;
                _speed = value;
                RaisePropertyChanged(() => Speed);

                int r = DataHelper.ConvertHexString2D2(HexColorValue.Substring(0, 2));
                int g = DataHelper.ConvertHexString2D2(HexColorValue.Substring(2, 2));
                int b = DataHelper.ConvertHexString2D2(HexColorValue.Substring(4, 2));
                // Unlike HexColorValue, the packet is queued whether or not EnableColor is set, so
                // a speed change always re-sends the current color as well.
                LightMode sendPacket = new LightMode((byte)(EffectIndex + 1), 0, (byte)r, (byte)g, (byte)b, (byte)_speed);
                lock (locker)
                {
                    _sendPackets.Enqueue(sendPacket);
                }
            }
        }

        private int _brightness;
        public int Brightness
        {
            get { return _brightness; }
            set
            {
                if (_brightness == value)
                    return;
                _brightness = value;
                RaisePropertyChanged(() => Brightness);
            }
        }

        /// <summary>
        /// Index of the selected effect, 0 to 14 for the named effects; ChangeEffect turns index n
        /// into mode byte n + 1. It starts at 255, so the first real assignment, even 0 from a
        /// profile, differs and runs ChangeEffect. The setter ignores negative values, so the
        /// getter's guard only fires if the field itself is made negative.
        /// </summary>
        private int _effectIndex = 255;
        public int EffectIndex
        {
            get
            {
                if (_effectIndex < 0)
                    throw new ApplicationException("EffectIndex error");

                return _effectIndex;
            }
            set
            {
                if (_effectIndex == value)
                    return;

                if (value >= 0)
                {
                    _effectIndex = value;
                    RaisePropertyChanged(() => EffectIndex);
                    // ChangeEffect queues the effect packet with the current color and speed, and
                    // sets which controls are enabled for this effect.
                    ChangeEffect(value);
                }
            }
        }

        /// <summary>
        /// Six hex digits RRGGBB without '#', stored as given. A null or empty value is ignored.
        /// The value is always saved with the profile, even when EnableColor suppresses the packet.
        /// </summary>
        private string _hexColorValue = "ffffff";
        public string HexColorValue
        {
            get { return _hexColorValue; }
            set
            {
                if (string.Equals(_hexColorValue, value, StringComparison.Ordinal))
                    return;

                if (string.IsNullOrEmpty(value))
                    return;

                _hexColorValue = value;
                RaisePropertyChanged(() => HexColorValue);
                // Values need at least six characters. The substrings split "1e90ff" into "1e",
                // "90" and "ff" for red, green and blue, and a shorter string makes Substring
                // throw after the value has already been stored and announced.
                int r = DataHelper.ConvertHexString2D2(HexColorValue.Substring(0, 2));
                int g = DataHelper.ConvertHexString2D2(HexColorValue.Substring(2, 2));
                int b = DataHelper.ConvertHexString2D2(HexColorValue.Substring(4, 2));
                log.Debug("set hex to " + value);
                if (EnableColor)
                {

                    LightMode sendPacket = new LightMode((byte)(EffectIndex + 1), 0, (byte)r, (byte)g, (byte)b, (byte)_speed);
                    lock (locker)
                    {
                        _sendPackets.Enqueue(sendPacket);
                    }
                }

            }
        }

        private ICommand _languageCommand;
        public ICommand LanguageCommand
        {
            get { return _languageCommand; }
            set
            {
                if (Equals(_languageCommand, value))
                    return;
                _languageCommand = value;
                RaisePropertyChanged(() => LanguageCommand);
            }
        }

        /// <summary>
        /// Toggles between "zh-CN" and "en-US"; any current value other than "zh-CN" becomes
        /// "zh-CN". It then reloads the window strings and re-runs the current tab's handler so the
        /// background image comes from the new language folder. Finally it swaps the effect names.
        /// The choice reaches storage on the next timer tick or on close.
        /// </summary>
        private void OnLanguageCommandClicked()
        {
            Language = this.Language == "zh-CN" ? "en-US" : "zh-CN";

            _win?.LoadLanguages(Language);
            switch (MyTabSelectedIndex)
            {
                case INDEX_SYS:
                    OnTabSystemCommandClicked();
                    break;
                case INDEX_LIGHT:
                    OnTabLightCommandClicked();
                    break;
                case INDEX_FAN:
                    OnTabFanCommandClicked();
                    break;
                case INDEX_QSMART:
                    OnTabQsmartCommandClicked();
                    break;
                default: break;
            }

            // _listModels[0] is the English list and [1] the Chinese one. Both hold the effects in
            // the same order, so EffectIndex keeps pointing at the same effect after the swap.
            MyModels = this.Language == "zh-CN" ? _listModels[1] : _listModels[0];
        }




        private ICommand _tabSystemCommand;
        public ICommand TabSystemCommand
        {
            get { return _tabSystemCommand; }
            set
            {
                if (Equals(_tabSystemCommand, value))
                    return;
                _tabSystemCommand = value;
                RaisePropertyChanged(() => TabSystemCommand);
            }
        }

        /// <summary>
        /// Background images are looked up per language folder, for example
        /// Assets/Images/en-US/tabSystem.png. The other tab handlers build their paths the same
        /// way.
        /// </summary>
        private void OnTabSystemCommandClicked()
        {
            ImgBg = ApplicationHelper.GetImage(string.Format("Assets/Images/{0}/tabSystem.png", Language));
            IsSmartWarningShowed = false;
        }

        private ICommand _tabLightCommand;
        public ICommand TabLightCommand
        {
            get { return _tabLightCommand; }
            set
            {
                if (Equals(_tabLightCommand, value))
                    return;
                _tabLightCommand = value;
                RaisePropertyChanged(() => TabLightCommand);
            }
        }

        private void OnTabLightCommandClicked()
        {
            ImgBg = ApplicationHelper.GetImage(string.Format("Assets/Images/{0}/tabLight.png", Language));
            IsSmartWarningShowed = IsSmart;
        }

        private ICommand _tabFanCommand;
        public ICommand TabFanCommand
        {
            get { return _tabFanCommand; }
            set
            {
                if (Equals(_tabFanCommand, value))
                    return;
                _tabFanCommand = value;
                RaisePropertyChanged(() => TabFanCommand);
            }
        }

        /// <summary>
        /// Also queues a FanStatus request so fan readings refresh as soon as the tab opens.
        /// Timer_Elapsed repeats the request every tick while this tab stays selected.
        /// </summary>
        private void OnTabFanCommandClicked()
        {
            ImgBg = ApplicationHelper.GetImage(string.Format("Assets/Images/{0}/tabFan.png", Language));
            IsSmartWarningShowed = IsSmart;

            Send(new FanStatus());
        }

        private ICommand _tabQsmartCommand;
        public ICommand TabQsmartCommand
        {
            get { return _tabQsmartCommand; }
            set
            {
                if (Equals(_tabQsmartCommand, value))
                    return;
                _tabQsmartCommand = value;
                RaisePropertyChanged(() => TabQsmartCommand);
            }
        }

        private void OnTabQsmartCommandClicked()
        {
            ImgBg = ApplicationHelper.GetImage(string.Format("Assets/Images/{0}/tabQsmart.png", Language));
            IsSmartWarningShowed = false;
        }


        private ICommand _minCommand;
        public ICommand MinCommand
        {
            get { return _minCommand; }
            set
            {
                if (Equals(_minCommand, value))
                    return;
                _minCommand = value;
                RaisePropertyChanged(() => MinCommand);
            }
        }

        private void OnMinCommandClicked()
        {
            ApplicationHelper.Instance.MainWin.WindowState = WindowState.Minimized;
        }


        private ICommand _closeCommand;
        public ICommand CloseCommand
        {
            get { return _closeCommand; }
            set
            {
                if (Equals(_closeCommand, value))
                    return;
                _closeCommand = value;
                RaisePropertyChanged(() => CloseCommand);
            }
        }

        /// <summary>
        /// Stops capture and saves effect, color, speed and language, but not the fan level,
        /// because saveFanStyle is false. It then sets _isClosed, which ends the sender loop. The
        /// 100 ms pause before that flag lets the loop, which waits 100 ms before draining, still
        /// pick up the music-off packet.
        /// </summary>
        private void OnCloseCommandClicked()
        {
            OnMusicModeStopClicked();
            SaveDefaultProfile();
            log.Info("Close application.");
            Thread.Sleep(100);
            _isClosed = true;
            ApplicationHelper.Instance.MainWin.Close();
        }


        private ICommand _informationCommand;
        public ICommand InformationCommand
        {
            get { return _informationCommand; }
            set
            {
                if (Equals(_informationCommand, value))
                    return;
                _informationCommand = value;
                RaisePropertyChanged(() => InformationCommand);
            }
        }

        /// <summary>
        /// Queues a version request but shows the dialog at once, so the device text shown is the
        /// one stored from an earlier reply. Init and plug-in events also request the version.
        /// </summary>
        private void OnInfoCommandClicked()
        {
            Send(new VersionCmd());
            MessageBox.Show("版本信息是(" + AppVer + ")-(" + Version + ")");
        }

        private ICommand _lowCommand;
        public ICommand LowCommand
        {
            get { return _lowCommand; }
            set
            {
                if (Equals(_lowCommand, value))
                    return;
                _lowCommand = value;
                RaisePropertyChanged(() => LowCommand);
            }
        }

        /// <summary>
        /// Does nothing in smart mode. Otherwise it sets both the current and the saved level to 1,
        /// reports it with a SystemStatus packet and saves the profile with the fan level included.
        /// The mute, normal and high handlers below follow the same steps with 2, 3 and 4.
        /// </summary>
        private void OnLowCommandClicked()
        {
            if (!IsSmart)
            {
                OldFanSpeedIndex = FanSpeedIndex = 1;
                Send(new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart)));
                SaveProfile("", true);
            }
        }

        private ICommand _muteCommand;
        public ICommand MuteCommand
        {
            get { return _muteCommand; }
            set
            {
                if (Equals(_muteCommand, value))
                    return;
                _muteCommand = value;
                RaisePropertyChanged(() => MuteCommand);
            }
        }

        private void OnMuteCommandClicked()
        {
            if (!IsSmart)
            {
                OldFanSpeedIndex = FanSpeedIndex = 2;
                Send(new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart)));
                SaveProfile("", true);
            }
        }

        private ICommand _normalCommand;
        public ICommand NormalCommand
        {
            get { return _normalCommand; }
            set
            {
                if (Equals(_normalCommand, value))
                    return;
                _normalCommand = value;
                RaisePropertyChanged(() => NormalCommand);
            }
        }

        private void OnNormalCommandClicked()
        {
            if (!IsSmart)
            {
                OldFanSpeedIndex = FanSpeedIndex = 3;
                Send(new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart)));
                SaveProfile("", true);
            }
        }

        private ICommand _highCommand;
        public ICommand HighCommand
        {
            get { return _highCommand; }
            set
            {
                if (Equals(_highCommand, value))
                    return;
                _highCommand = value;
                RaisePropertyChanged(() => HighCommand);
            }
        }

        private void OnHighCommandClicked()
        {
            if (!IsSmart)
            {
                OldFanSpeedIndex = FanSpeedIndex = 4;
                Send(new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart)));
                SaveProfile("", true);
            }
        }

        /// <summary>
        /// Smart flag byte for SystemStatus: 1 in smart mode, 0 otherwise.
        /// </summary>
        public byte ConvertSmart(bool smart)
        {
            if (smart)
                return 1;
            else
                return 0;
        }
        #endregion

        #region function
        /// <summary>
        /// load profile
        /// </summary>
        public void LoadDefaultProfile()
        {
            LoadProfile("");
        }

        /// <summary>
        /// Reads each setting under preKey plus the property's name and assigns it through the
        /// property setter. Loading therefore has the same side effects as user changes:
        /// EffectIndex queues an effect, and Speed and HexColorValue queue light packets.
        /// EffectIndex is loaded first so those later packets carry the loaded mode. int.Parse
        /// throws on a stored value that is not a number.
        /// </summary>
        private void LoadProfile(string preKey)
        {
            string lang = DataHelper.LoadAppSettings(preKey + DataHelper.GetMemberName(() => Language), "en-US");
            if (!string.IsNullOrEmpty(lang))
            {
                Language = lang;
            }

            string strEffectIndex =
                    DataHelper.LoadAppSettings(preKey + DataHelper.GetMemberName(() => EffectIndex), "0");
            if (!string.IsNullOrEmpty(strEffectIndex))
            {
                EffectIndex = int.Parse(strEffectIndex);
            }

            string strSpeed =
                DataHelper.LoadAppSettings(preKey + DataHelper.GetMemberName(() => Speed), "50");
            if (!string.IsNullOrEmpty(strSpeed))
            {
                Speed = int.Parse(strSpeed);
            }

            string colorString =
                DataHelper.LoadAppSettings(preKey + DataHelper.GetMemberName(() => HexColorValue), "FFFFFF");
            if (!string.IsNullOrEmpty(colorString))
            {
                HexColorValue = colorString;
            }

            string oldFanType =
                DataHelper.LoadAppSettings(preKey + DataHelper.GetMemberName(() => OldFanSpeedIndex), "3");
            if (!string.IsNullOrEmpty(oldFanType))
            {
                // FanSpeedIndex takes the saved level too, since no device reply has set it yet. A
                // stored value outside 1..4 still sets OldFanSpeedIndex but leaves FanSpeedIndex
                // unchanged.
                FanSpeedIndex = OldFanSpeedIndex = int.Parse(oldFanType);
            }
            SolidColorBrush c = DataHelper.ConvertColorString2Brush(HexColorValue);
            log.Debug(string.Format("Load profile {0} speed: {1} , EffectIndex: {2}, R:{3} G:{4} B:{5} Lang: {6} Fan type: {7}", preKey, Speed, EffectIndex, c.Color.R, c.Color.G, c.Color.B, Language, FanSpeedIndex));
        }

        /// <summary>
        /// Save profile
        /// </summary>
        private void SaveDefaultProfile()
        {
            SaveProfile("", false);
        }

        /// <summary>
        /// Always writes effect, color, speed and language. The fan level is written only when
        /// saveFanStyle is true, which only the four manual level commands pass. A level put into
        /// FanSpeedIndex by smart mode or by a device reply is therefore never stored; only
        /// OldFanSpeedIndex is.
        /// </summary>
        private void SaveProfile(string preKey, bool saveFanStyle)
        {
            lock (cfgLocker)
            {

                DataHelper.SaveAppSettings(preKey + DataHelper.GetMemberName(() => EffectIndex), EffectIndex.ToString());
                DataHelper.SaveAppSettings(preKey + DataHelper.GetMemberName(() => HexColorValue), HexColorValue);
                DataHelper.SaveAppSettings(preKey + DataHelper.GetMemberName(() => Speed), Speed.ToString());
                DataHelper.SaveAppSettings(preKey + DataHelper.GetMemberName(() => Language), Language);
                if (saveFanStyle)
                {
                    DataHelper.SaveAppSettings(preKey + DataHelper.GetMemberName(() => OldFanSpeedIndex), OldFanSpeedIndex.ToString());
                    log.Debug(string.Format("Save Fan type: {0}", this.OldFanSpeedIndex));
                }
                var c = DataHelper.ConvertColorString2Brush(HexColorValue);

                log.Debug(string.Format("Save profile {0} speed: {1} , EffectIndex: {2}, R:{3} G:{4} B:{5} Lang: {6} ", preKey, Speed, EffectIndex, c.Color.R, c.Color.G, c.Color.B, Language));
            }
        }
        #endregion function

        #region Qsmart

        /// <summary>
        /// The current loopback capture. A new one is created on every start of music mode, and
        /// each instance is disposed in its own RecordingStopped handler.
        /// </summary>
        private WasapiLoopbackCapture CaptureInstance;
        private SampleChannel sampleChannel;
        private MeteringSampleProvider meteringSampleProvider;

        /// <summary>
        /// Builds the NAudio chain capture → WaveInProvider → SampleChannel →
        /// MeteringSampleProvider and starts recording system output. DataAvailable reads captured
        /// audio through the metering provider. That read makes SampleChannel raise PreVolumeMeter
        /// with peak values, and each of those events queues one level packet for the device.
        /// </summary>
        private void OnMusicModeStartClicked()
        {
            CaptureInstance = new WasapiLoopbackCapture();
            CaptureInstance.DataAvailable += CaptureInstance_DataAvailable;
            CaptureInstance.RecordingStopped += CaptureInstance_RecordingStopped;

            WaveInProvider waveIn = new WaveInProvider(CaptureInstance);

            sampleChannel = new SampleChannel(waveIn);
            sampleChannel.PreVolumeMeter += SampleChannel_PreVolumeMeter;
            meteringSampleProvider = new MeteringSampleProvider(sampleChannel);

            CaptureInstance.StartRecording();
            log.Info("Start recording.");
        }

        /// <summary>
        /// CPU temperature thresholds in degrees for smart mode: below 60 selects level 2, 60 to 89
        /// level 3, and 90 or above level 4.
        /// </summary>
        const int LOWLIMIT = 60;
        const int HIGHLIMIT = 90;


        private void SampleChannel_PreVolumeMeter(object sender, StreamVolumeEventArgs e)
        {
            // The peak of the first channel is scaled to 0..100. For example 0.734 becomes 73. A
            // peak above 2.55 makes Convert.ToByte throw.
            double v = Math.Floor(e.MaxSampleValues[0] * 100);
            log.Debug(string.Format("v: {0}", v));
            byte val = Convert.ToByte(v);

            // The level goes out as MusicModeCmd(2, {0x00, level}) through the queue, which only
            // enqueues under locker. The capture thread never touches UI properties here.
            Send(new MusicModeCmd(2, new byte[] { 0x00, val }));
        }

        private void CaptureInstance_RecordingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            // The stopped capture is the sender; the field may already hold a newer one.
            ((IDisposable)sender).Dispose();
        }

        /// <summary>
        /// Reading through the meter is what makes PreVolumeMeter fire; the samples read into the
        /// buffer are not used further. An empty block queues MusicModeCmd(0), the same command
        /// used when music mode stops.
        /// </summary>
        private void CaptureInstance_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded > 0)
            {
                float[] buffer = new float[e.BytesRecorded];
                if (meteringSampleProvider != null)
                {
                    meteringSampleProvider.Read(buffer, 0, e.BytesRecorded);
                }
            }
            else
            {
                //send off command
                Send(new MusicModeCmd(0));
            }
        }

        /// <summary>
        /// Queues the off command, then asks capture to stop; disposal happens later in
        /// RecordingStopped. With no capture started yet, only the off command is sent.
        /// </summary>
        private void OnMusicModeStopClicked()
        {
            Send(new MusicModeCmd(0));
            CaptureInstance?.StopRecording();
        }
        /// <summary>
        /// Called by Init after LoadProfile, so the first background image and the window strings
        /// use the loaded language.
        /// </summary>
        private void LoadDefaultLanguage()
        {
            ImgBg = ApplicationHelper.GetImage(string.Format("Assets/Images/{0}/tabSystem.png", Language));
            _win.LoadLanguages(Language);
        }
        /// <summary>
        /// Turns effect index n (0 to 14) into mode byte n + 1 and sets which controls apply. Index
        /// 0, Static, takes color only; index 2, Color Cycle, takes speed only; index 14, Turn off
        /// the light, takes neither. Any other index keeps mode 0 and leaves the controls as they
        /// were. In every case a LightMode with the current color and speed is queued.
        /// </summary>
        private void ChangeEffect(int index)
        {
            log.Debug(string.Format("Change effect {0}", index));
            byte iMode = 0;
            switch (index)
            {
                case 0:
                    iMode = 0x01;
                    ApplyEffectUI(false, true);
                    break;
                case 1:
                    iMode = 0x02;
                    ApplyEffectUI(true, true);
                    break;
                case 2:
                    iMode = 0x03;
                    ApplyEffectUI(true, false);
                    break;
                case 3:
                    iMode = 0x04;
                    ApplyEffectUI(true, true);
                    break;
                case 4:
                    iMode = 0x05;
                    ApplyEffectUI(true, true);
                    break;
                case 5:
                    iMode = 0x06;
                    ApplyEffectUI(true, false);
                    break;
                case 6:
                    iMode = 0x07;
                    ApplyEffectUI(true, false);
                    break;
                case 7:
                    iMode = 0x08;
                    ApplyEffectUI(true, true);
                    break;
                case 8:
                    iMode = 0x09;
                    ApplyEffectUI(true, true);
                    break;
                case 9:
                    iMode = 0x0A;
                    ApplyEffectUI(true, false);
                    break;
                case 10:
                    iMode = 0x0B;
                    ApplyEffectUI(true, false);
                    break;
                case 11:
                    iMode = 0x0C;
                    ApplyEffectUI(true, true);
                    break;
                case 12:
                    iMode = 0x0D;
                    ApplyEffectUI(true, true);
                    break;
                case 13:
                    iMode = 0x0E;
                    ApplyEffectUI(true, false);
                    break;
                case 14:
                    iMode = 0x0F;
                    ApplyEffectUI(false, false);
                    break;
                default: break;
            }

            int r = DataHelper.ConvertHexString2D2(HexColorValue.Substring(0, 2));
            int g = DataHelper.ConvertHexString2D2(HexColorValue.Substring(2, 2));
            int b = DataHelper.ConvertHexString2D2(HexColorValue.Substring(4, 2));

            LightMode sendPacket = new LightMode(iMode, 0, (byte)r, (byte)g, (byte)b, (byte)Speed);
            Send(sendPacket);
        }

        /// <summary>
        /// The single place that enables or dims the speed and color controls. ChangeEffect calls
        /// it for each effect, and music mode calls it with both controls off.
        /// </summary>
        private void ApplyEffectUI(bool enable_speed, bool enable_color)
        {
            EnableSpeed = enable_speed;
            EnableColor = enable_color;
            ColorOpacity = EnableColor ? 1.0f : 0.3f;
            SpeedOpacity = EnableSpeed ? 1.0f : 0.2f;
        }

        #endregion Qsmart

        #region Settings
        /// <summary>
        /// Effect names in picker order, English at index 0 and Chinese at index 1. Position n is
        /// effect n, so both lists must keep the same order and the same 15 entries as
        /// ChangeEffect's cases. The trailing spaces are part of the text.
        /// </summary>
        List<MyModel>[] _listModels = new List<MyModel>[] {new List<MyModel>()
                {
                    new MyModel()
                    {
                        Text = "Static             "
                    },
                    new MyModel()
                    {
                        Text = "Breathing          "
                    },
                    new MyModel()
                    {
                        Text = "Color Cycle        "
                    },
                    new MyModel()
                    {
                        Text = "Strobing           "
                    },
                    new MyModel()
                    {
                        Text = "Start              "
                    },
                    new MyModel()
                    {
                        Text = "Rainbow            "
                    },
                    new MyModel()
                    {
                        Text = "Colorful Happy     "
                    },
                    new MyModel()
                    {
                        Text = "Order Happy        "
                    },
                    new MyModel()
                    {
                        Text = "Left And Right     "
                    },
                    new MyModel()
                    {
                        Text = "Colorful Chasing   "
                    },
                    new MyModel()
                    {
                        Text = "Rainbow water      "
                    },
                    new MyModel()
                    {
                        Text = "Superposition      "
                    },
                    new MyModel()
                    {
                        Text = "Comet              "
                    },
                    new MyModel()
                    {
                        Text = "Spectrum           "
                    },
                    new MyModel()
                    {
                        Text = "Turn off the light "
                    },
                },
                new List<MyModel>()
                {
                    new MyModel()
                    {
                        Text = "静态单色            "
                    },
                    new MyModel()
                    {
                        Text = "呼吸模式            "
                    },
                    new MyModel()
                    {
                        Text = "多色循环            "
                    },
                    new MyModel()
                    {
                        Text = "单色爆闪            "
                    },
                    new MyModel()
                    {
                        Text = "星光闪烁            "
                    },
                    new MyModel()
                    {
                        Text = "彩虹模式            "
                    },
                    new MyModel()
                    {
                        Text = "七彩跑马            "
                    },
                    new MyModel()
                    {
                        Text = "顺序跑马            "
                    },
                    new MyModel()
                    {
                        Text = "左右交错            "
                    },
                    new MyModel()
                    {
                        Text = "七彩追逐            "
                    },
                    new MyModel()
                    {
                        Text = "彩虹流水            "
                    },
                    new MyModel()
                    {
                        Text = "灯光叠加            "
                    },
                    new MyModel()
                    {
                        Text = "彗星拖尾            "
                    },
                    new MyModel()
                    {
                        Text = "彩色光谱            "
                    },
                    new MyModel()
                    {
                        Text = "关闭灯条系统        "
                    },
                }
        };

        private readonly int[] handTypeIndex = new int[] { 0, 1, 3, 6, 7, 10, 11 };
        #endregion Settings


        #region Usb

        /// <summary>
        /// Substring searched for in the WMI Dependent path of USB events to recognise this device.
        /// It is built from VID and PID in the VID_xxxx&amp;PID_xxxx form.
        /// </summary>
        private string CheckFormatString { get { return string.Format("VID_{0}&PID_{1}", this.VID, this.PID); } }

        /// <summary>
        /// Combines the assembly version with the file version of the running assembly. The text is
        /// logged by Init and shown in the info dialog.
        /// </summary>
        private string AppVer
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
                var appVer = assembly.GetName().Version.ToString();
                return "app ver:" + appVer + " - file ver:" + fileVer;
            }
        }

        private byte GetMode()
        {
            return (byte)(EffectIndex + 1);
        }

        /// <summary>
        /// Starts all device work in this order: update check, USB plug watcher, HID events, reply
        /// handlers, sender loop, hardware monitor, device open and the 2-second timer. It then
        /// requests the version, blanks the fans, resets the mode fields, loads the profile and
        /// language, and sends the first status. It returns true once every step has run;
        /// exceptions from any step propagate to the caller.
        /// </summary>
        public bool Init()
        {
            log.Info("Start init.  " + AppVer);

            // The update check runs as a background task. If it invokes its second callback, the
            // whole WPF application shuts down; the first callback does nothing.
            Task.Factory.StartNew(async () =>
            {
                LibSys.Updater.ServiceURI = "http://update.example/app/version";
                await LibSys.Updater.CheckForEnable(System.Windows.Application.ResourceAssembly.ManifestModule.Assembly.GetName().Version, () => { /* this is for enabled but not updated, so we ignore */ },
                        () => { System.Windows.Application.Current.Shutdown(); });
            });

            // Both USB arrival and removal events go to USBEventHandler, with a polling interval
            // of 1.5 seconds.
            myUSB.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 0, 1, 500));

            _hid.DataReceived += Myhid_DataReceived;
            _hid.DeviceRemoved += Myhid_DeviceRemoved;
            _protocol = new Protocol();

            // The registered handler only reads byte 5 of the reply into a local value.
            CmdSpeedUp cmdSpeedUp = new CmdSpeedUp();
            cmdSpeedUp.Work = new DelegateCommand(o =>
            {
                byte[] result = o as byte[];
                if (result != null)
                {
                    int payload = result[5];
                }
            });
            _protocol.Register(cmdSpeedUp);

            // Fan reply layout as read here: byte 4 is the active level, bytes 8 to 15 are the
            // eight fan types, and bytes 16 to 31 hold eight 16-bit little-endian speeds. For
            // bytes 0x2C and 0x01 at 16 and 17, fan 1's speed is 1 * 256 + 44 = 300. Parsing runs
            // on the receive thread; the results are applied on the UI thread.
            UnpackCmdFan cmdFan = new UnpackCmdFan();
            cmdFan.Work = new DelegateCommand(o =>
            {
                try
                {
                    byte[] result = o as byte[];
                    if (result != null)
                    {
                        int btnStatus = result[4];

                        int t = 8;
                        int tFan1 = result[t++];
                        int tFan2 = result[t++];
                        int tFan3 = result[t++];
                        int tFan4 = result[t++];
                        int tFan5 = result[t++];
                        int tFan6 = result[t++];
                        int tFan7 = result[t++];
                        int tFan8 = result[t++];

                        int speed1 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed2 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed3 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed4 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed5 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed6 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed7 = result[t + 1] * 256 + result[t];
                        t += 2;
                        int speed8 = result[t + 1] * 256 + result[t];

                        _win.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SetFan(1, tFan1, speed1);
                            SetFan(2, tFan2, speed2);
                            SetFan(3, tFan3, speed3);
                            SetFan(4, tFan4, speed4);
                            SetFan(5, tFan5, speed5);
                            SetFan(6, tFan6, speed6);
                            SetFan(7, tFan7, speed7);
                            SetFan(8, tFan8, speed8);
                            log.Debug(string.Format( "recv: {0}",btnStatus));
                            // The level reported by the device becomes FanSpeedIndex only outside
                            // smart mode, where the timer's choice would otherwise be overwritten.
                            if (!IsSmart)
                            {
                                FanSpeedIndex = btnStatus;
                            }

                        }));
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Fan error: " + e.Message);
                    throw;
                }
            });
            _protocol.Register(cmdFan);

            UnpackVersion cmdVersion = new UnpackVersion();
            cmdVersion.Work = new DelegateCommand(o =>
            {
                byte[] result = o as byte[];
                if (result != null)
                {
                    //< ASCII 字符数据共 24byte 有效字符及 0xFF填充 >
                    int t = 4;
                    byte[] b = new byte[24];
                    for (int i = 0; i < 24; i++)
                    {
                        // 0xFF padding is turned into NUL, which is shown as '-' below.
                        b[i] = result[t + i] == 0xFF ? (byte)0 : result[t + i];
                    }

                    // Decoded as UTF-8, with padding turned into '-': "V1.2" followed by 20
                    // padding bytes shows as "V1.2" and 20 dashes.
                    string str = System.Text.Encoding.UTF8.GetString(b, 0, b.Length);
                    str = str.Replace('\0', '-');

                    Version = str;
                }
            });
            _protocol.Register(cmdVersion);

            // Background sender: coalesces bursts of queued packets so only the newest of a run of
            // one kind reaches the device. After the queue first becomes non-empty it waits 100 ms,
            // then drains every queued packet under the lock, in order, and skips a packet only
            // when the next one is of the same kind. Three Speed changes queued within that window
            // result in one write carrying the final speed. The loop polls without sleeping while
            // the queue is empty, and it only exits once _isClosed is set.
            Task.Factory.StartNew(() =>
            {
                IPack p = null;
                while (!_isClosed)
                {
                    if (_sendPackets.Count > 0)
                    {
                        Thread.Sleep(100);
                        lock (locker)
                        {
                            while (_sendPackets.Count > 0)
                            {
                                p = _sendPackets.Dequeue();
                                // Packets are compared by runtime type only, so for queued L1, L2,
                                // S1, L3 (L for LightMode, S for SystemStatus) the loop sends L2
                                // and S1, and the final check below sends L3. An effect change and
                                // a speed change, both LightMode, also merge into the later one.
                                if (_sendPackets.Count > 0 && _sendPackets.Peek().GetType() != p.GetType())
                                {
                                    SendIm(p);
                                }
                            }
                            if (p != null && _sendPackets.Count == 0)
                            {
                                SendIm(p);
                                p = null;
                            }
                        }
                    }
                }
            });
            // Opens the hardware monitor with CPU, GPU and HDD sensors before the timer starts
            // reading it.
            computer.Open();
            // The result is not checked here. A device plugged in later is reopened by
            // USBEventHandler on each arrival event.
            OpenDevice();


            //Timer
            timerCpu = new System.Timers.Timer();
            timerCpu.Interval = 2000;
            timerCpu.Elapsed += Timer_Elapsed;
            timerCpu.Start();

            Send(new VersionCmd());
            System.Threading.Thread.Sleep(100);
            // Sets the field directly, skipping the tab handler; LoadDefaultLanguage sets the
            // system tab image below.
            _tabIndex = INDEX_SYS;
            for (int i = 1; i <= 8; i++)
            {
                // Type 0 hides each fan and speed -1 shows "---" until the first fan reply
                // arrives.
                SetFan(i, 0, -1);
            }

            // Fields are written directly so startup starts no capture, queues no packet and
            // restores no mode through the property setters.
            _isMusicModeChecked = false;
            SmartMute = SmartNormal = SmartHigh = false;
            _isSmart = false;
            // The profile setters enqueue light packets. Because the sender keeps only the newest
            // of packets of one kind queued in a row, just the last one is written.
            LoadDefaultProfile();

            LoadDefaultLanguage();
            System.Threading.Thread.Sleep(100);
            MyModels = this.Language == "zh-CN" ? _listModels[1] : _listModels[0];
            // The first status report carries the loaded fan level and smart flag 0. The
            // temperatures are whatever the timer has read so far, which is 0 before its first
            // tick.
            Send(new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart)));
            System.Threading.Thread.Sleep(100);
            log.Info("Init passed.");
            return true;
        }


        /// <summary>
        /// Runs every 2 s and posts all of its work to the UI thread, including its Thread.Sleep
        /// pauses, which hold the UI for up to 200 ms per tick. Each tick saves the profile without
        /// the fan level and refreshes the temperatures. In smart mode it then picks a level and a
        /// light color. Finally it reports status and, on the fan tab, requests readings.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _win.Dispatcher.BeginInvoke(new Action(() =>
            {
                SaveDefaultProfile();

                foreach (IHardware hardware in computer.Hardware)
                {
                    hardware.Update();
                    foreach (var sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == (SensorType.Temperature))
                        {
                            if (hardware.HardwareType == HardwareType.CPU)
                            {
                                var temp = sensor.Value;
                                // A null reading from an unavailable sensor, or one of 0 or below,
                                // fails this test, so the previous value stays. Convert.ToInt32
                                // rounds to the nearest integer, and ties go to the even one: 45.5
                                // gives 46 and 44.5 gives 44.
                                if (temp > 0f)
                                {
                                    CpuTemp = Convert.ToInt32(temp);
                                }
                            }
                            else if (hardware.HardwareType == HardwareType.GpuAti)
                            {
                                var temp = sensor.Value;
                                if (temp > 0f)
                                {
                                    GpuTemp = Convert.ToInt32(temp);
                                }
                            }
                            else if (hardware.HardwareType == HardwareType.GpuNvidia)
                            {
                                var temp = sensor.Value;
                                if (temp > 0f)
                                {
                                    GpuTemp = Convert.ToInt32(temp);
                                }
                            }
                            else if (hardware.HardwareType == HardwareType.HDD)
                            {
                                var temp = sensor.Value;
                                if (temp > 0f)
                                {
                                    HddTemp = Convert.ToInt32(temp);
                                }
                            }
                        }
                    }
                }

                if (IsSmart)
                {
                    byte r = 0;
                    byte g = 0;
                    byte b = 0;
                    // At 72 degrees the middle branch picks level 3 and color (255, 25, 0). With
                    // CpuTemp 0, meaning no reading yet, no branch matches: the level stays, and
                    // the packet below is sent with color 0, 0, 0.
                    if (CpuTemp < LOWLIMIT && CpuTemp>0)
                    {
                        FanSpeedIndex = 2;
                        SetQSmartFanStatus(2);
                        r = System.Windows.Media.Colors.Green.R;
                        g = System.Windows.Media.Colors.Green.G;
                        b = System.Windows.Media.Colors.Green.B;
                    }
                    else if (CpuTemp >= LOWLIMIT && CpuTemp < HIGHLIMIT)
                    {
                        FanSpeedIndex = 3;
                        SetQSmartFanStatus(3);
                        r = 255;
                        g = 25;
                        b = 0;
                    }
                    else if (CpuTemp >= HIGHLIMIT)
                    {
                        FanSpeedIndex = 4;
                        SetQSmartFanStatus(4);
                        r = System.Windows.Media.Colors.Red.R;
                        g = System.Windows.Media.Colors.Red.G;
                        b = System.Windows.Media.Colors.Red.B;
                    }

                    log.Info("Send QSmart Mode Light");
                    // Mode byte 0x11 with the temperature color is queued on every smart tick. The
                    // 100 ms pause spaces it from the status packet that follows.
                    LightMode sendPacket = new LightMode(0x11, 0, r, g, b, (byte)Speed);
                    Send(sendPacket);
                    Thread.Sleep(100);
                }

                // Sent on every tick, smart or not, so the device receives the current
                // temperatures, level and smart flag every 2 s.
                SystemStatus sp = new SystemStatus((byte)CpuTemp, (byte)GpuTemp, (byte)HddTemp, (byte)FanSpeedIndex, ConvertSmart(IsSmart));
                Send(sp);

                switch (MyTabSelectedIndex)
                {
                    case INDEX_SYS:
                        {
                            break;
                        }
                    case INDEX_LIGHT:
                        {
                            break;
                        }
                    case INDEX_FAN:
                        {
                            Thread.Sleep(100);
                            Send(new FanStatus());
                            break;
                        }
                    case INDEX_QSMART:
                        {
                            break;
                        }
                }
            }));
        }

        /// <summary>
        /// Counts write attempts. It is incremented on pool threads and shown only in the error
        /// message box.
        /// </summary>
        int attemptedWrites = 0;
        /// <summary>
        /// Builds the HID report from the packet through _protocol and writes it on _threadPool,
        /// off the caller's thread. Only a SUCCESS result updates successfulWrites, Info and the
        /// log; any other result changes nothing. An exception shows a message box with the attempt
        /// count and is rethrown on the pool thread.
        /// </summary>
        private void SendIm(IPack p)
        {
            _threadPool.QueueUserWorkItem(obj =>
            {
                attemptedWrites++;

                IPack myPack = obj as IPack;

                HID.report report = _protocol.CreateReport(myPack);

                try
                {
                    if (_hid.Write(report) == HID.error_e.SUCCESS)
                    {
                        successfulWrites++;

                        string message = DataHelper.Instance.ByteArrayToString(myPack.ToData());
                        Info = "发送: " + message + " _ " + DateTime.Now.ToLongTimeString();

                        log.Info("s: " + message);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(string.Format("error Count : {0} , {1}", attemptedWrites, e.Message));
                    throw;
                }
            }, p);
        }

        /// <summary>
        /// Handle from the last OpenDevice call, kept even when the open returned -1.
        /// </summary>
        private IntPtr _myHidPtr;
        private int successfulWrites = 0;
        private Protocol _protocol;





        /// <summary>
        /// Queues a packet for the sender loop in Init. The loop waits 100 ms and may merge this
        /// packet with later ones of the same type. SendIm skips both the wait and the merging.
        /// </summary>
        private void Send(IPack p)
        {
            lock (locker)
            {
                _sendPackets.Enqueue(p);
            }
        }

        /// <summary>
        /// Static, so setting it on close stops the sender loop of every instance. Nothing shown
        /// here resets it.
        /// </summary>
        private static bool _isClosed=false;

        /// <summary>
        /// Producers add packets only under locker. Packets leave in queue order, apart from those
        /// dropped by merging.
        /// </summary>
        Queue< IPack> _sendPackets = new Queue<IPack>();


        private OrderedThreadPool _threadPool = new OrderedThreadPool();


        
        HID.Hid _hid = new HID.Hid();
        
        /// <summary>
        /// The hex VID and PID strings are parsed again on each read, for opening the device and
        /// for the serial-list check.
        /// </summary>
        private ushort U16_VID
        { get { return ushort.Parse(VID, System.Globalization.NumberStyles.HexNumber); } }
        private ushort U16_PID
        { get { return ushort.Parse(PID, System.Globalization.NumberStyles.HexNumber); } }
        /// <summary>
        /// True after an arrival event has requested the version. Further arrival events for the
        /// device send no more VersionCmd until a removal clears it.
        /// </summary>
        bool _isPluggedIn = false;

        #region Defines
        string _usbStateImagePath;
        public string UsbStateImagePath
        {
            get { return _usbStateImagePath; }
            set
            {
                if (string.Equals(_usbStateImagePath, value, StringComparison.Ordinal))
                    return;
                _usbStateImagePath = value;
                RaisePropertyChanged(() => UsbStateImagePath);
            }
        }



        /// <summary>
        /// Hardware monitor limited to CPU, GPU and disk sensors. Init opens it and Timer_Elapsed
        /// polls it every tick.
        /// </summary>
        OpenHardwareMonitor.Hardware.Computer computer = new OpenHardwareMonitor.Hardware.Computer()
        {
            CPUEnabled = true,
            GPUEnabled = true,
            HDDEnabled = true
        };
        /// <summary>
        /// Product string, interface number, VID and PID together select the device for OpenDevice
        /// and CheckDeviceOnline; plug events match only on VID and PID.
        /// </summary>
        const string PRODUCT_STRING = "ZenroVik 1840";

        const int INTERFACE_NUMBER = 0;
        private readonly string VID = "0483", PID = "5750";
        #endregion Defines


        /// <summary>
        /// Lists the serials of devices that match VID, PID, product string and interface 0. The
        /// device counts as online when the list is not empty.
        /// </summary>
        private bool CheckDeviceOnline()
        {
            List<string> result = new List<string>();
            HID.Hid.GetDeviceSerialList(U16_VID, U16_PID, PRODUCT_STRING, INTERFACE_NUMBER, ref result);
            return result.Count > 0;
        }

        USB myUSB = new USB();

        /// <summary>
        /// Handles WMI arrival and removal events for any USB device; only entries whose Dependent
        /// path contains CheckFormatString count. Arrival shows the connected image, reopens the
        /// device every time and requests the version once per plug-in. Removal shows the
        /// disconnected image and clears _isPluggedIn.
        /// </summary>
        void USBEventHandler(Object sender, EventArrivedEventArgs e)
        {
            USBControllerDevice[] USBControllerDevices = USB.WhoUSBControllerDevice(e);
            for (int i = 0; i <= USBControllerDevices.Length - 1; i++)
            {
                if (USBControllerDevices[i].Dependent.Contains(CheckFormatString))
                {
                    if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                    {
                        UsbStateImagePath = "Assets/Images/UsbConnected.png";
                        OpenDevice();

                        if (!_isPluggedIn)
                        {
                            _isPluggedIn = true;
                            Send(new VersionCmd());
                        }
                    }
                    else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                    {
                        UsbStateImagePath = "Assets/Images/UsbDisconnect.png";
                        _isPluggedIn = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the HID open gives a handle other than -1. The handle is stored in
        /// _myHidPtr either way.
        /// </summary>
        bool OpenDevice()
        {
            if ((_myHidPtr = _hid.OpenDevice(U16_VID, U16_PID, PRODUCT_STRING, INTERFACE_NUMBER)) != (IntPtr)(-1))
            {
                return true;
            }
            return false;
        }

        bool CloseDevice()
        {
            if (_myHidPtr != null)
                _hid.CloseDevice(_myHidPtr);
            return false;
        }

        private byte[] RecDataBuffer = new byte[64];

        /// <summary>
        /// Passes the report to _protocol.DataReceived first, skipped when it is null, then shows
        /// and logs the report buffer as hex.
        /// </summary>
        protected void Myhid_DataReceived(object sender, HID.report e)
        {
            _protocol.DataReceived?.Execute(e);
            RecDataBuffer = e.reportBuff;

            string str = DataHelper.Instance.ByteArrayToString(RecDataBuffer);
            DebugInfo = "收到： " + DateTime.Now.ToLongTimeString() + " _ " + str;
            log.Info("r: " + str);
        }

        protected void Myhid_DeviceRemoved(object sender, EventArgs e)
        {
            Info = "设备移除成功";
        }

        private void CloseUsb()
        {
            Info = "关闭设备成功";
        }
        #endregion


        #region Fan

        /// <summary>
        /// Updates one fan's speed text, combined code, visibility and brushes; num 1 to 8 picks
        /// the fan and t is its type byte. A type above 4 or a fan above 8 is ignored entirely,
        /// including the speed, and num 0 or below matches no case. SetFan(2, 1, 1200) sets
        /// FanSpeed2 to "1200", Fan2 to 21 and VisFan2 to Visible, with blue and white brushes.
        /// </summary>
        private void SetFan(int num, int t, int speed)
        {
            if (t > 4 || num > 8)
            {
                return;
            }

            // New brushes are created on each call and shared by all fans updated by that call.
            SolidColorBrush brushBlack = new SolidColorBrush(System.Windows.Media.Colors.Black);
            SolidColorBrush brushBlue = new SolidColorBrush(Color.FromRgb(28,191,244));
            SolidColorBrush brushWhite = new SolidColorBrush(System.Windows.Media.Colors.White);

            switch (num)
            {

                case 1:
                    {
                        FanSpeed1 = StrSpeed(speed);
                        Fan1 = (num * 10 + t);
                        VisFan1 = t == 0 ? Visibility.Hidden : Visibility.Visible;

                        if (VisFan1 == Visibility.Hidden)
                        {
                            Fan1Fg1 = brushBlack;
                            Fan1Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan1Fg1 = brushBlue;
                            Fan1Fg2 = brushWhite;
                        }
                    }
                    break;
                case 2:
                    {
                        FanSpeed2 = StrSpeed(speed);
                        Fan2 = (num * 10 + t);
                        VisFan2 = t == 0 ? Visibility.Hidden : Visibility.Visible;

                        if (VisFan2 == Visibility.Hidden)
                        {
                            Fan2Fg1 = brushBlack;
                            Fan2Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan2Fg1 = brushBlue;
                            Fan2Fg2 = brushWhite;
                        }
                    }
                    break;
                case 3:
                    {
                        FanSpeed3 = StrSpeed(speed);
                        Fan3 = (num * 10 + t);
                        VisFan3 = t == 0 ? Visibility.Hidden : Visibility.Visible;
                        if (VisFan3 == Visibility.Hidden)
                        {
                            Fan3Fg1 = brushBlack;
                            Fan3Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan3Fg1 = brushBlue;
                            Fan3Fg2 = brushWhite;
                        }
                    }
                    break;
                case 4:
                    {
                        FanSpeed4 = StrSpeed(speed);
                        Fan4 = (num * 10 + t);
                        VisFan4 = t == 0 ? Visibility.Hidden : Visibility.Visible;
                        if (VisFan4 == Visibility.Hidden)
                        {
                            Fan4Fg1 = brushBlack;
                            Fan4Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan4Fg1 = brushBlue;
                            Fan4Fg2 = brushWhite;
                        }
                    }
                    break;
                case 5:
                    {
                        FanSpeed5 = StrSpeed(speed);

                        Fan5 = (num * 10 + t);
                        VisFan5 = t == 0 ? Visibility.Hidden : Visibility.Visible;
                        if (VisFan5 == Visibility.Hidden)
                        {
                            Fan5Fg1 = brushBlack;
                            Fan5Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan5Fg1 = brushBlue;
                            Fan5Fg2 = brushWhite;
                        }
                    }
                    break;
                case 6:
                    {
                        FanSpeed6 = StrSpeed(speed);

                        Fan6 = (num * 10 + t);
                        VisFan6 = t == 0 ? Visibility.Hidden : Visibility.Visible;
                        if (VisFan6 == Visibility.Hidden)
                        {
                            Fan6Fg1 = brushBlack;
                            Fan6Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan6Fg1 = brushBlue;
                            Fan6Fg2 = brushWhite;
                        }
                    }
                    break;
                case 7:
                    {
                        FanSpeed7 = StrSpeed(speed);
                        Fan7 = (num * 10 + t);
                        VisFan7 = t == 0 ? Visibility.Hidden : Visibility.Visible;
                        if (VisFan7 == Visibility.Hidden)
                        {
                            Fan7Fg1 = brushBlack;
                            Fan7Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan7Fg1 = brushBlue;
                            Fan7Fg2 = brushWhite;
                        }
                    }
                    break;
                case 8:
                    {
                        FanSpeed8 = StrSpeed(speed);
                        Fan8 = (num * 10 + t);
                        VisFan8 = t == 0 ? Visibility.Hidden : Visibility.Visible;
                        if (VisFan8 == Visibility.Hidden)
                        {
                            Fan8Fg1 = brushBlack;
                            Fan8Fg2 = brushBlack;
                        }
                        else
                        {
                            Fan8Fg1 = brushBlue;
                            Fan8Fg2 = brushWhite;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Turns a fan speed into display text. 0 and negative values, such as the -1 that Init
        /// passes, give "---"; any positive value is shown as its decimal digits.
        /// </summary>
        private string StrSpeed(int speed)
        {
            if (speed > 0)
            {
                return speed.ToString();
            }
            else
            {
                return "---";
            }
        }

        #endregion Fan
    }

}
