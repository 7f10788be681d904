/*
 * A networked component holding two GameObject references and a serialized TMP text field.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace WeTank.UI
{
    public class DisplayCodeUI : NetworkBehaviour
    {
        public GameObject Can;
        public GameObject RelayTXT;
        [SerializeField] TMP_Text m_outputText;
    }
}
