/*
 * Builds a read-only tree of the firmware packages a FirmwareList holds, filled once while the
 * form is constructed. FillTreeView makes one root node and then one branch per firmware family
 * that has entries. Each branch nests its revision keys in sorted order, and Current-Only and
 * BlackBird add a second key level under each revision. Each package is handed to InsertFirmware,
 * which shows its creation time and its path relative to the list's root folder. Skipped files and
 * a note for an empty list hang off the same root.
 */
namespace GMDevGUI.Forms
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    using FenvaRex.Firmware;

    using GALVITEC.Controls;

    using DorteVel.Collections.Generic;

    /// <summary>
    /// Displays the available firmware in a FirmwareList object in a read-only tree control.
    /// </summary>
    internal class FirmwareTreeForm : Form
    {
        /// <summary>
        /// Characters to trim from the start of a path.
        /// </summary>
        protected static readonly char[] PathTrimChars = new[] { '\\', '/' };

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// The firmware list.
        /// </summary>
        protected readonly FirmwareList _firmwareList;

        /// <summary>
        /// The root path where the firmware is located.
        /// </summary>
        protected readonly string _rootPath;

        /// <summary>
        /// The firmware tree.
        /// </summary>
        protected DbTreeView firmwareTree;

        /// <summary>
        /// Initializes a new instance of the FirmwareTreeForm class.
        /// </summary>
        /// <param name="firmwareList">
        /// The firmware list.
        /// </param>
        public FirmwareTreeForm(FirmwareList firmwareList)
        {
            // Must come first: it creates firmwareTree, which FillTreeView writes into, so
            // swapping these calls gives a null reference.
            this.InitializeComponent();

            this._firmwareList = firmwareList;
            // A null path becomes empty so later Length checks need no null test. Only trailing
            // separators go: "\\srv\fw\" becomes "\\srv\fw", and that length is what InsertFirmware
            // strips from each package path, which starts the same way.
            this._rootPath = this._firmwareList.Path != null ? this._firmwareList.Path.TrimEnd(PathTrimChars) : string.Empty;

            // FillTreeView is virtual and is called from the constructor, so a subclass override
            // runs before that subclass's own constructor body.
            this.FillTreeView();
        }

        /// <summary>
        /// Recursively clean up all managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing">
        /// A value indicating whether this method was called by a user's code (true) or from within the runtime (false)
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Fill the Tree View.
        /// </summary>
        protected virtual void FillTreeView()
        {
            // The root caption reads, for example, "Available Firmware (C:\fw)" when a root path
            // is known, or just "Available Firmware" when the path is empty.
            var rootText = new StringBuilder("Available Firmware");
            if (!string.IsNullOrEmpty(this._rootPath))
            {
                rootText.AppendFormat(" ({0})", this._rootPath);
            }

            // Nodes.Add returns the created node, which is kept as the parent of every branch
            // below.
            var rootNode = this.firmwareTree.Nodes.Add(key: "root", text: rootText.ToString());

            // A family branch is added only when its collection has entries, and its caption shows
            // that collection's Count.
            if (this._firmwareList.QuetzalFirmware.Count > 0)
            {
                rootNode.Nodes.Add(key: "v4", text: string.Format("v4 ({0})", this._firmwareList.QuetzalFirmware.Count));
                // The key indexer fetches the node just added. The v3, v2 and Current-Only
                // branches repeat this, while BlackBird uses the node that Add returns.
                var quetzalNode = rootNode.Nodes["v4"];
                // Keys sort as strings, so revision "10" is listed before "9".
                foreach (var r in from key in this._firmwareList.QuetzalFirmware.Keys orderby key select key)
                {
                    quetzalNode.Nodes.Add(key: r, text: r + string.Format(" ({0})", this._firmwareList.QuetzalFirmware[r].Count));
                    var revNode = quetzalNode.Nodes[r];
                    // InsertFirmware places each package at index 0, so packages appear in the
                    // reverse of the list's own order.
                    foreach (var ff in this._firmwareList.QuetzalFirmware[r])
                    {
                        InsertFirmware(ff, revNode, this._rootPath);
                    }
                }
            }

            if (this._firmwareList.OwlFirmware.Count > 0)
            {
                rootNode.Nodes.Add(key: "v3", text: string.Format("v3 ({0})", this._firmwareList.OwlFirmware.Count));
                var owlNode = rootNode.Nodes["v3"];
                foreach (var r in from key in this._firmwareList.OwlFirmware.Keys orderby key select key)
                {
                    owlNode.Nodes.Add(key: r, text: r + string.Format(" ({0})", this._firmwareList.OwlFirmware[r].Count));
                    var revNode = owlNode.Nodes[r];
                    foreach (var ff in this._firmwareList.OwlFirmware[r])
                    {
                        InsertFirmware(ff, revNode, this._rootPath);
                    }
                }
            }

            if (this._firmwareList.DigiFirmware.Count > 0)
            {
                rootNode.Nodes.Add(key: "v2", text: string.Format("v2 ({0})", this._firmwareList.DigiFirmware.Count));
                var digiNode = rootNode.Nodes["v2"];
                foreach (var r in from key in this._firmwareList.DigiFirmware.Keys orderby key select key)
                {
                    digiNode.Nodes.Add(key: r, text: string.Format("{0} ({1})", r, this._firmwareList.DigiFirmware[r].Count));
                    var revNode = digiNode.Nodes[r];
                    foreach (var ff in this._firmwareList.DigiFirmware[r])
                    {
                        InsertFirmware(ff, revNode, this._rootPath);
                    }
                }
            }

            if (this._firmwareList.EMFirmware.Count > 0)
            {
                // Current-Only nests one level deeper than v4, v3 and v2: revision, then a type
                // key, then packages.
                rootNode.Nodes.Add(key: "Current-Only", text: string.Format("Current-Only ({0})", this._firmwareList.EMFirmware.Count));
                var emNode = rootNode.Nodes["Current-Only"];
                foreach (var r in from key in this._firmwareList.EMFirmware.Keys orderby key select key)
                {
                    emNode.Nodes.Add(key: r, text: string.Format("{0} ({1})", r, this._firmwareList.EMFirmware[r].Count));
                    var revNode = emNode.Nodes[r];
                    foreach (var typ in from key in this._firmwareList.EMFirmware[r].Keys orderby key select key)
                    {
                        revNode.Nodes.Add(key: typ, text: string.Format("{0} ({1})", typ, this._firmwareList.EMFirmware[r][typ].Count));
                        var typNode = revNode.Nodes[typ];
                        foreach (var ff in this._firmwareList.EMFirmware[r][typ])
                        {
                            InsertFirmware(ff, typNode, this._rootPath);
                        }
                    }
                }
            }

            if (this._firmwareList.BlackBirdFirmware.Count > 0)
            {
                rootNode.Nodes.Add(key: "BlackBird", text: string.Format("BlackBird ({0})", this._firmwareList.BlackBirdFirmware.Count));
                var blackBirdNode = rootNode.Nodes["BlackBird"];
                foreach (var r in from key in this._firmwareList.BlackBirdFirmware.Keys orderby key select key)
                {
                    blackBirdNode.Nodes.Add(key: r, text: r + string.Format(" ({0})", this._firmwareList.BlackBirdFirmware[r].Count));
                    var revNode = blackBirdNode.Nodes[r];
                    foreach (var oSet in from key in this._firmwareList.BlackBirdFirmware[r].Keys orderby key select key)
                    {
                        // The option-set caption is upper-cased for display only, and the node key
                        // keeps the original text.
                        var ossNode = revNode.Nodes.Add(key: oSet, text: oSet.ToUpperInvariant() + string.Format(" ({0})", this._firmwareList.BlackBirdFirmware[r][oSet].Count));
                        foreach (var ff in this._firmwareList.BlackBirdFirmware[r][oSet])
                        {
                            InsertFirmware(ff, ossNode, this._rootPath);
                        }
                    }
                }
            }

            // This is checked after all the branches are built, and the note appears only when the
            // list reports Empty. It is added by text alone, with no key.
            if (this._firmwareList.Empty)
            {
                rootNode.Nodes.Add("No firmware available");
            }

            if (this._firmwareList.SkippedFiles.Count > 0)
            {
                rootNode.Nodes.Add(key: "Skipped", text: string.Format("Skipped Files ({0})", this._firmwareList.SkippedFiles.Count));
                var skipNode = rootNode.Nodes["Skipped"];

                // Skipped entries are sorted by full path, and each one gets a single child
                // showing its paired value.
                foreach (var pair in from pair in this._firmwareList.SkippedFiles orderby pair.Key.FullName select pair)
                {
                    skipNode.Nodes.Add(key: pair.Key.FullName, text: pair.Key.FullName);
                    var pairNode = skipNode.Nodes[pair.Key.FullName];
                    pairNode.Nodes.Add(key: pair.Value, text: pair.Value);
                }
            }

            // Only the root is expanded, so family and revision branches start collapsed.
            rootNode.Expand();
        }

        /// <summary>
        /// Insert a firmware entry.
        /// </summary>
        /// <param name="firmware">
        /// The firmware.
        /// </param>
        /// <param name="node">
        /// The node.
        /// </param>
        /// <param name="rootDir">
        /// The root directory.
        /// </param>
        protected static void InsertFirmware(IFirmware firmware, TreeNode node, string rootDir)
        {
            string fname;
            // Only lengths are compared. When the package path is longer than the root, its first
            // rootDir.Length characters are cut and leading separators are dropped. With root
            // "C:\fw" and package "C:\fw\v4\a.pkg" the result is "v4\a.pkg". With an empty root,
            // "\\srv\a.pkg" becomes "srv\a.pkg".
            if (rootDir.Length < firmware.FirmwarePackageFile.Length)
            {
                fname = firmware.FirmwarePackageFile.Substring(rootDir.Length).TrimStart(PathTrimChars);
            }
            else
            {
                // A path no longer than the root is shown whole. An empty path leaves fname empty,
                // which skips the file-name node below.
                fname = firmware.FirmwarePackageFile;
            }

            var modFstr = "{0} {1}";
            var date = firmware.CreateDate.ToShortDateString();
            // Both parts use the current culture's short date and long time formats.
            var mod = string.Format(modFstr, date, firmware.CreateDate.ToLongTimeString());

            // Inserting at index 0 makes node.Nodes[0] the entry just added, and the next lines
            // rely on that.
            node.Nodes.Insert(0, key: firmware.ToString(), text: firmware.ToString());
            // The time line goes in first and the file name is then inserted above it, so the file
            // name shows as the first child.
            node.Nodes[0].Nodes.Insert(0, key: mod, text: mod);
            if (!string.IsNullOrEmpty(fname))
            {
                node.Nodes[0].Nodes.Insert(0, key: fname, text: fname);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// </summary>
        /// <remarks>
        /// Do not modify the contents of this method with the code editor.
        /// </remarks>
        private void InitializeComponent()
        {
            this.firmwareTree = new DbTreeView();
            this.SuspendLayout();
            // 
            // firmwareTree
            // 
            this.firmwareTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.firmwareTree.Location = new Point(12, 12);
            this.firmwareTree.Name = "firmwareTree";
            this.firmwareTree.Size = new Size(310, 288);
            this.firmwareTree.TabIndex = 0;
            // 
            // FirmwareTreeForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(334, 312);
            this.Controls.Add(this.firmwareTree);
            this.DoubleBuffered = true;
            this.Font = new Font("Tahoma", 8.25F);
            this.MinimumSize = new Size(350, 350);
            this.Name = "FirmwareTreeForm";
            this.ShowInTaskbar = false;
            this.ShowIcon = false;
            this.Text = "Available Firmware";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
