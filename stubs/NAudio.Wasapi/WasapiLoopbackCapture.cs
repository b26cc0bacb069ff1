// Stand-in for NAudio.Wasapi's loopback capture off Windows: see WasapiCapture.cs.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiLoopbackCapture(MMDevice device) : WasapiCapture(device);
