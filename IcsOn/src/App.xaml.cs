/*
 * Turns Windows Internet Connection Sharing on or off through the NETCONLib COM interop, then
 * shuts the application down. Application_Startup reads the first command-line argument. It runs
 * either ICS_OFF, which disables sharing on each enumerated connection, or ICS_ON, which gives the
 * private role to the hosted-network virtual adapter and the public role to a connected adapter.
 * Each step goes to the shared loger instance, and failures are logged rather than thrown.
 */
using System;
using System.Windows;

namespace IcsOn {
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application {
        private void Application_Startup(object sender, StartupEventArgs e) {
            loggers.loger.Instance.Info("ics switch start");
            // The match is exact and case-sensitive, so only "Off" turns sharing off; "off", "OFF"
            // or no argument all run ICS_ON.
            if(e.Args.Length > 0 && e.Args[0].Equals("Off")) {
                ICS_OFF();
            } else {
                ICS_ON();
			}
            loggers.loger.Instance.Info("ics switch end");

            Application.Current.Shutdown();
		}

        private void ICS_ON() {
			try {
				loggers.loger.Instance.Info("run ics on");
				NETCONLib.NetSharingManager netSharingManager = new NETCONLib.NetSharingManagerClass();

				// 遍历所有连接
				NETCONLib.INetSharingEveryConnectionCollection conCollection = netSharingManager.EnumEveryConnection;

				// 本地连接及本地连接是否被共享标记
				bool isProtectedSet = false, isInternetSet = false;

				NETCONLib.INetConnectionProps device;
				NETCONLib.INetSharingConfiguration isc;

				// 遍历所有连接
				foreach(NETCONLib.INetConnection nc in conCollection) {
					// 获取属性
					device = netSharingManager.get_NetConnectionProps(nc);
					loggers.loger.Instance.Info("cur net card : " + device.Name + " " + device.DeviceName);

					// 获取共享配置文件
					isc = netSharingManager.get_INetSharingConfigurationForINetConnection(nc);
					// Both roles are checked only at the top of the next iteration, after that
					// connection's properties and configuration were fetched; if the last
					// connection completes the pair, the loop just ends.
					if(isProtectedSet) {
						if(isInternetSet) {
							loggers.loger.Instance.Info("all done!");
							return;
						}
					}

					try {
						// 如果本共享连接未启用，且名字标识为 微软虚拟Wifi 且本地连接未被共享
						if(!isc.SharingEnabled && device.DeviceName == "Microsoft Hosted Network Virtual Adapter" && !isProtectedSet) {
							try {
								// The flag is set only after EnableSharing succeeds, so if it
								// throws, a later matching adapter can still take the private
								// role.
								isc.EnableSharing(NETCONLib.tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
								isProtectedSet = true;
								loggers.loger.Instance.Info("private net card set success : " + device.Name + " " + device.DeviceName);
							} catch(Exception ex) {
								loggers.loger.Instance.Error("private net card set failed reason : " + ex.Message);
							}
						}

						// 如果本共享连接未启用，且本地连接未标记共享
						else if(!isc.SharingEnabled && !isInternetSet && device.Status == NETCONLib.tagNETCON_STATUS.NCS_CONNECTED) {
							try {
								// The public role goes to the first connected adapter, in
								// enumeration order, that reaches this branch with sharing not yet
								// enabled.
								isc.EnableSharing(NETCONLib.tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
								isInternetSet = true;
								loggers.loger.Instance.Info("public net card set success : " + device.Name + " " + device.DeviceName);
							} catch(Exception ex) {
								loggers.loger.Instance.Error("public net card set failed reason : " + ex.Message);
							}
						}
						// 忽略该卡
					} catch(Exception ex) {
						loggers.loger.Instance.Error("net card set failed reason : " + ex.Message);
					}
				}
			} catch(Exception ex) {
				// Reached when the manager or enumeration fails, or when fetching a connection's
				// properties or configuration throws, which ends the whole loop.
				loggers.loger.Instance.Error("set failed reason : " + ex.Message);
			}
		}

		private void ICS_OFF() {
			try {
				loggers.loger.Instance.Info("run ics off");
				NETCONLib.NetSharingManager netSharingManager = new NETCONLib.NetSharingManagerClass();

				// 遍历所有连接
				NETCONLib.INetSharingEveryConnectionCollection conCollection = netSharingManager.EnumEveryConnection;

				NETCONLib.INetConnectionProps device;
				NETCONLib.INetSharingConfiguration isc;
				// 遍历所有连接
				foreach(NETCONLib.INetConnection nc in conCollection) {
					// 获取属性
					device = netSharingManager.get_NetConnectionProps(nc);
					loggers.loger.Instance.Info("cur net card : " + device.Name + " " + device.DeviceName);

					// 获取共享配置文件
					isc = netSharingManager.get_INetSharingConfigurationForINetConnection(nc);
					try {
						// Called on every connection whatever its current state; a failure on one
						// is logged and the rest are still processed.
						isc.DisableSharing();
						loggers.loger.Instance.Info("disable sharing net card success : " + device.Name);
					} catch(Exception ex) {
						loggers.loger.Instance.Error("disable sharing net card failed， reason : " + ex.Message);
					}
				}
			} catch(Exception ex) {
				loggers.loger.Instance.Error("disable failed reason : " + ex.Message);
			}
		}
	}
}
