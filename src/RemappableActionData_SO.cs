/*
 * Holds the editor-authored settings for one Rewired input action as a read-only asset: its action
 * id, axis side, map category, layout, display name and whether it may be remapped.
 */
using UnityEngine;
using Rewired;
using ELLEDEX.Loca;

namespace ELLEDEX.InputUtils.ControlMapper
{
    /// <summary>
    /// Lets instances be created from the editor's Create menu, one asset per action.
    /// </summary>
    [CreateAssetMenu(fileName = "RemappableInputAction_ACTIONNAME", menuName = "Control Mapper/Remappable Action")]
    public class RemappableActionData_SO : ScriptableObject
    {
        //Editor

        [ActionIdProperty(typeof(RewiredConsts.Actions))]
        [SerializeField]
        private int m_iActionId = 0;

        /// <summary>
        /// Which side of the action's axis this entry refers to; defaults to the positive side.
        /// </summary>
        [SerializeField]
        private Pole m_eAxisContribution = Pole.Positive;

        [SerializeField]
        private int m_iMapCategoryId;

        [SerializeField]
        [Min(-1)]
        [Tooltip("All: -1 | Default: 0 | Mouse Movement: 1")]
        private int m_iLayoutId = -1;

        [Tooltip("Should this Action be remappable in the Input Grid?")]
        [SerializeField]
        private bool m_bRemappable = true;

        [SerializeField]
        private CustomLocalizedString m_actionName;
        //Editor


        //Properties

        public int iActionId { get => m_iActionId; }
        /// <summary>
        /// Getters only, so runtime code can read the asset's values but cannot change them.
        /// </summary>
        public Pole eAxisContribution { get => m_eAxisContribution; }
        public int iMapCategoryId { get => m_iMapCategoryId; }
        public int iLayoutId { get => m_iLayoutId; }
        public bool bRemappable { get => m_bRemappable; }
        public CustomLocalizedString ActionName { get => m_actionName; }
        //Properties
    }
}
