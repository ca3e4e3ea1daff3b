// Stand-in for the hospital system's web API, which cannot be had here. It takes the samples that
// the service posts, prints what it received and answers 200.
using Model.Models.VitrosModels;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/Vitros/ReceiveSample", (string machineCode, List<Sample> samples) =>
{
    Console.WriteLine($"MachineCode {machineCode}: {samples.Count} samples");
    foreach (Sample sample in samples)
    {
        Console.WriteLine($"Sample {sample.BarCodeNumber.Trim()}: {sample.Results.Count} results");
    }
    return Results.Ok();
});

app.Run("https://localhost:44377");
