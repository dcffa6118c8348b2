// Stand-in for the real data service, which can't be had here. It accepts the credentials given as
// --clientid and --clientsecret, and stores the multipart part DallatiaData in --folder under the
// filenameprefix header followed by the part's file name.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

WebApplication app = WebApplication.CreateBuilder(args).Build();
string folder = app.Configuration["folder"];
Directory.CreateDirectory(folder);

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    if (request.Headers["clientid"] != app.Configuration["clientid"] ||
        request.Headers["clientsecret"] != app.Configuration["clientsecret"])
    {
        return Results.Text("The client credentials were refused.", statusCode: 401);
    }

    IFormFile file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["DallatiaData"] : null;
    if (file == null)
    {
        return Results.Text("The form has no DallatiaData file.", statusCode: 400);
    }

    string name = request.Headers["filenameprefix"] + file.FileName;
    using (FileStream stored = File.Create(Path.Combine(folder, name)))
    {
        await file.CopyToAsync(stored);
    }
    Console.WriteLine("stored " + name + " " + file.ContentType + " " + file.Length + " bytes");
    return Results.Text("Stored " + name);
});

app.Run();
