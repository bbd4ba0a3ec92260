using System;
using System.Drawing;
using System.Windows.Forms;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;

namespace PriraTor.Connectors.WebDav.UI.Forms
{
    /// <summary>
    /// Browse form over the server's folders and documents. Every listed item is shown; a folder's
    /// children are listed when it is expanded, and OK is enabled only while the selected item may
    /// be picked.
    /// </summary>
    internal class BrowseFolders : Form
    {
        #region Fields

        private readonly WebDavClient _client;
        private readonly string _path;
        private readonly bool _browse_folders;
        private readonly bool _browse_documents;

        private readonly TreeView _tree_view = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly Button _ok_button = new Button { Text = "OK", DialogResult = DialogResult.OK, Enabled = false };
        private readonly Button _cancel_button = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        #endregion

        #region Properties

        /// <summary>
        /// The picked item, set when the user presses OK.
        /// </summary>
        public NodeInfo SelectedItem { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// path is the full server URL to start at; an empty path starts at the server root.
        /// browse_folders lets folders be picked and browse_documents lets documents be picked.
        /// </summary>
        public BrowseFolders(WebDavClient client, string path, bool browse_folders, bool browse_documents)
        {
            _client = client;
            _path = string.IsNullOrEmpty(path) ? client.ConnectionParams.Server : path;
            _browse_folders = browse_folders;
            _browse_documents = browse_documents;

            Text = "Browse WebDAV";
            ClientSize = new Size(400, 450);

            var button_panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            button_panel.Controls.Add(_cancel_button);
            button_panel.Controls.Add(_ok_button);
            Controls.Add(_tree_view);
            Controls.Add(button_panel);
            AcceptButton = _ok_button;
            CancelButton = _cancel_button;

            _tree_view.BeforeExpand += OnBeforeExpand;
            _tree_view.AfterSelect += OnAfterSelect;
            _ok_button.Click += (sender, e) => SelectedItem = (NodeInfo)_tree_view.SelectedNode.Tag;
        }

        #endregion

        #region Event handlers

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var result = _client.GetPath(_path);
            if (!result.Success)
            {
                MessageBox.Show(this, result.ErrorMessage, Text);
                return;
            }

            var root_node = CreateTreeNode(result.Value);
            _tree_view.Nodes.Add(root_node);
            root_node.Expand();
        }

        /// <summary>
        /// Replaces a folder's placeholder with its children the first time it is expanded.
        /// </summary>
        private void OnBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count != 1 || e.Node.Nodes[0].Tag != null)
            {
                return;
            }
            e.Node.Nodes.Clear();

            var result = _client.GetPathContents(((NodeInfo)e.Node.Tag).FullPath);
            if (!result.Success)
            {
                MessageBox.Show(this, result.ErrorMessage, Text);
                return;
            }

            foreach (var node_info in result.Value)
            {
                e.Node.Nodes.Add(CreateTreeNode(node_info));
            }
        }

        private void OnAfterSelect(object sender, TreeViewEventArgs e)
        {
            var node_info = (NodeInfo)e.Node.Tag;
            _ok_button.Enabled = node_info != null && (node_info.IsCollection ? _browse_folders : _browse_documents);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// A folder gets an empty placeholder child so that it can be expanded.
        /// </summary>
        private static TreeNode CreateTreeNode(NodeInfo node_info)
        {
            var tree_node = new TreeNode(string.IsNullOrEmpty(node_info.DisplayName) ? node_info.FullPath : node_info.DisplayName)
            {
                Tag = node_info,
            };
            if (node_info.IsCollection)
            {
                tree_node.Nodes.Add(new TreeNode());
            }
            return tree_node;
        }

        #endregion
    }
}
