/*
 * Keeps cosmetic oar-port visuals on a ship in step with the AnimatedOars setting. Attach puts the
 * component on supported boats. Each frame, Refresh either hides the visuals when the setting is
 * off or asks Ensure to install them. A failed install is remembered, so it is not retried every
 * frame.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BetterRowing
{
    public sealed class OarPorts : MonoBehaviour
    {
        private OarPortVisuals _visuals;
        private bool _failed;
        private Ship _ship;

        internal static void Attach(Ship ship)
        {
            if (Application.isBatchMode || !Plugin.Instance || !ship || !RowingSeatSupport.VisualBoats.Contains(Utils.GetPrefabName(ship.gameObject)))
            {
                return;
            }
            if (!ship.GetComponent<OarPorts>())
            {
                ship.gameObject.AddComponent<OarPorts>();
            }
        }

        private void Awake()
        {
            _ship = GetComponent<Ship>();
            // The callback passed to OarPortVisuals finds a Player above a given object, inactive
            // ones included.
            _visuals = new OarPortVisuals(transform, filter => filter.GetComponentInParent<Player>(true));
        }

        private void Start()
        {
            Refresh();
        }

        internal static bool Ensure(Ship ship)
        {
            if (Application.isBatchMode || !Plugin.Instance || !Plugin.Instance.AnimatedOars.Value || !ship)
            {
                return false;
            }
            OarPorts ports = ship.GetComponent<OarPorts>();
            if (!ports) { ports = ship.gameObject.AddComponent<OarPorts>(); }
            if (ports._visuals.Installed) { return true; }
            // After a failure this returns false until Refresh clears _failed, which happens only
            // while AnimatedOars is off or the plugin is gone.
            if (ports._failed) { return false; }
            try
            {
                ports._visuals.Show(RowingAnimationAssets.Ports(Utils.GetPrefabName(ship.gameObject)), OarPortWaterMask.LoadShader());
                return true;
            }
            catch (Exception exception)
            {
                // Show may have thrown partway through, so Hide runs before the failure is
                // recorded.
                ports._visuals.Hide();
                ports._failed = true;
                Plugin.Instance.WarnVisual("Oar ports unavailable on " + Utils.GetPrefabName(ship.gameObject) + "; crew visuals hidden: " + exception);
                return false;
            }
        }

        private void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            if (!Plugin.Instance || !Plugin.Instance.AnimatedOars.Value)
            {
                if (_visuals.Installed) { _visuals.Hide(); }
                // Clearing _failed here means that turning the setting off and on again retries a
                // failed install.
                _failed = false;
                return;
            }
            if (!_visuals.Installed && !_failed && _ship)
            {
                Ensure(_ship);
            }
        }

        internal static void StopAll()
        {
            foreach (OarPorts ports in UnityEngine.Object.FindObjectsByType<OarPorts>(FindObjectsSortMode.None))
            {
                // The visuals are disposed here and the component is then destroyed; its OnDestroy
                // disposes them again.
                ports._visuals.Dispose();
                UnityEngine.Object.Destroy(ports);
            }
        }

        private void OnDestroy()
        {
            _visuals?.Dispose();
        }
    }
}
