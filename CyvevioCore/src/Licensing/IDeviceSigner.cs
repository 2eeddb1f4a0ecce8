namespace Cyvevio.Core.Licensing;

/// <summary>What the ping needs from a device identity.</summary>
public interface IDeviceSigner
{
    /// <summary>The raw x963 public key.</summary>
    byte[] PublicKeyX963 { get; }

    /// <summary>Which kind of key it is.</summary>
    string Kind { get; }

    /// <summary>Sign with the device key.</summary>
    byte[] Sign(byte[] data);
}
