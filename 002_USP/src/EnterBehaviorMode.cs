using System.Windows;
using System.Windows.Controls;

using PpcCtrls;

namespace USP {
    public enum EnterBehaviorMode {
        /// <summary>
        /// Disables line break, bindings are not updated when source elements are modified
        /// </summary>
        None,

        /// <summary>
        /// Disables line break, bindings are updated when source elements are modified
        /// Corresponds to a window behavior bEnterAsReturn = true
        /// </summary>
        UpdateSource,

        /// <summary>
        /// Enables line break, bindings are updated when source elements are modified
        /// Corresponds to a window behavior bEnterAsReturn = false
        /// </summary>
        UpdateSourceAndSelectAll,
    }
}
