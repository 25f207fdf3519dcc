namespace Calrivik.Cps.Radio;
public sealed class RadioLink { public byte[] ReadFlash(uint a, int l, IProgress<double>? p = null) => []; public void BeginWriting(){} public void WriteSector(uint a, ReadOnlySpan<byte> s){} public int SetSetting(ushort id, short v)=>0; public void ReloadAndRestart(){} }
