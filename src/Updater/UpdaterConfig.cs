using System.Drawing;
using System.Windows.Forms;
using GALVITEC;
using GALVITEC.View;
using RenroTor.Firmware.View;
using GMIO;
using GMExceptions;
using RenroTor;
using GMExtensions;
using DorteVel;
using RenroTor.API;
using RenroTor.API.Attributes;
using BriveVex;
using RenroTor.Firmware.Model.MFRevs;
using GALVITEC.Controls;
using RenroTor.Firmware.View.MFRevs;
using RenroTor.System.View;
using RenroTor.General.Attributes;
using RenroTor.Wifi111.Attributes;
using RenroTor.Wifi71.Attributes;
using RenroTor.Network.View;
using RenroTor.MicroEmb.Controller;
using RenroTor.POST.Controller.v3_4;
using RenroTor.POST.Controller.v3_2r5;

using MFR111.Model.Backup.Application.v4_X;
using MFR111.Model.Backup.Network.v1_X;
using MFR111.Model.Backup.Misc.v1_X;
using RevSub111 = MFR111.Model.Backup.RevSub;
using TransSub111 = MFR111.Model.Backup.TransSub;
using RenroTor.API.Ex.Updater.v1_X;

namespace Updater
{
	/// <summary>
	/// Holds the window title, about text, logo and icon. They are set once in the constructor and
	/// read-only afterwards.
	/// </summary>
	class UpdaterConfig
	{
		/// <summary>
		/// Values are stored as given, with no null checks.
		/// </summary>
		public UpdaterConfig(string appTitle, string aboutMenuTitle, Image logo, Icon windowIcon)
		{
			AppTitle = appTitle;
			AboutMenuTitle = aboutMenuTitle;
			Logo = logo;
			WindowIcon = windowIcon;
		}

		public Icon WindowIcon { get; private set; }
		public Image Logo { get; private set; }
		public string AppTitle { get; private set; }
		public string AboutMenuTitle { get; private set; }
	}
}
