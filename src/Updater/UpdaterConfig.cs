/*
 * Carries the updater window's branding (an application title, an about-menu title, a logo image
 * and a window icon), each set once by the constructor.
 */
using System.Drawing;
using System.Windows.Forms;
using GALVITEC;
using RenroTor;
using DorteVel;
using BriveVex;
using GALVITEC.Controls;

namespace Updater
{
	class UpdaterConfig
	{
		public UpdaterConfig(string appTitle, string aboutMenuTitle, Image logo, Icon windowIcon)
		{
			AppTitle = appTitle;
			AboutMenuTitle = aboutMenuTitle;
			Logo = logo;
			WindowIcon = windowIcon;
		}

		/// <summary>
		/// The setters are private, so code outside this class can only read these values.
		/// </summary>
		public Icon WindowIcon { get; private set; }
		public Image Logo { get; private set; }
		public string AppTitle { get; private set; }
		public string AboutMenuTitle { get; private set; }
	}
}
