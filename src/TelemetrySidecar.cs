using System;
internal sealed class TelemetrySidecar : IDisposable { internal TelemetrySidecar(string a, Action<Action> d, Action<object> s) {} internal void UpdateGame(int pid, DateTime now) {} internal void Replay() {} public void Dispose() {} }
