/*
 * Declares an InvalidOperationException subtype whose only constructor passes a message through.
 */
using System;
using UnityEngine;

namespace WaypointNavigator {
    public sealed class UnsupportedYawBridgeException: InvalidOperationException { public UnsupportedYawBridgeException(string message):base(message){} }
}
