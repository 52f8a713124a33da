/*
 * A registry of Unity objects that can veto the shared auto-reconnect. Each owner registers a
 * predicate. ShouldDeferSharedAutoReconnect asks owners from the last registered back and returns
 * the name of the first one that wants to defer. Destroyed owners are pruned whenever the list is
 * touched. A throwing predicate counts as not deferring, and its warning is logged once until it
 * succeeds again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class QuariraConnectionAutomationCoordinator
{
    private sealed class OwnerRegistration
    {
        public UnityEngine.Object Owner;
        public string OwnerName;
        public Func<bool> ShouldDeferAutoReconnect;
        public bool PredicateFailureLogged;
    }

    private static readonly List<OwnerRegistration> AutoReconnectOwners = new List<OwnerRegistration>();

    public static void RegisterAutoReconnectOwner(
        UnityEngine.Object owner,
        string ownerName,
        Func<bool> shouldDeferAutoReconnect)
    {
        // A null owner or predicate is ignored.
        if (owner == null || shouldDeferAutoReconnect == null)
            return;

        // Registering again replaces the earlier entry, so each owner has at most one.
        UnregisterAutoReconnectOwner(owner);
        AutoReconnectOwners.Add(new OwnerRegistration
        {
            Owner = owner,
            OwnerName = string.IsNullOrWhiteSpace(ownerName) ? owner.GetType().Name : ownerName.Trim(),
            ShouldDeferAutoReconnect = shouldDeferAutoReconnect
        });
    }

    public static void UnregisterAutoReconnectOwner(UnityEngine.Object owner)
    {
        // ReferenceEquals lets a destroyed owner, which Unity compares as null, still unregister;
        // the loop also drops any other destroyed owners.
        if (ReferenceEquals(owner, null))
            return;

        for (int i = AutoReconnectOwners.Count - 1; i >= 0; i--)
        {
            OwnerRegistration registration = AutoReconnectOwners[i];
            if (registration == null ||
                registration.Owner == null ||
                ReferenceEquals(registration.Owner, owner))
            {
                AutoReconnectOwners.RemoveAt(i);
            }
        }
    }

    public static bool ShouldDeferSharedAutoReconnect(out string ownerName)
    {
        // Walking backwards makes RemoveAt safe and asks the latest registrations first.
        for (int i = AutoReconnectOwners.Count - 1; i >= 0; i--)
        {
            OwnerRegistration registration = AutoReconnectOwners[i];
            if (registration == null || registration.Owner == null)
            {
                AutoReconnectOwners.RemoveAt(i);
                continue;
            }

            bool shouldDefer;
            try
            {
                shouldDefer = registration.ShouldDeferAutoReconnect();
                // A success resets the flag, so a later failure logs a warning again.
                registration.PredicateFailureLogged = false;
            }
            catch (Exception error)
            {
                if (!registration.PredicateFailureLogged)
                {
                    registration.PredicateFailureLogged = true;
                    Debug.LogWarning($"[QuariraConnectionAutomationCoordinator] Auto-reconnect owner '{registration.OwnerName}' failed to report its state: {error.Message}");
                }
                continue;
            }

            if (shouldDefer)
            {
                ownerName = registration.OwnerName;
                return true;
            }
        }

        ownerName = string.Empty;
        return false;
    }
}
