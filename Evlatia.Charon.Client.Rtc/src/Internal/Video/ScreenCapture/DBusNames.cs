// The portal code names the D-Bus connection and address types as Tmds.DBus.Protocol 0.2x did. The
// program loads 0.94 (Avalonia's desktop backend depends on it, and one process holds one version),
// where they are DBusConnection and DBusAddress with the same members.
global using Address = Tmds.DBus.Protocol.DBusAddress;
global using Connection = Tmds.DBus.Protocol.DBusConnection;
