// Example: prints the environment diagnosis report; the optional argument is the Ollama log path.
// dotnet run --project examples/OllamaDiagnoseExample -- [Protokolldatei]
using System;
using LokalKiOllamaDiagnoseLib;

Console.WriteLine(await OllamaKiDiagnoseCore.ErzeugeBerichtAsync(args.Length > 0 ? args[0] : null));
