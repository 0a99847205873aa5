// Stands in for the vendor's sign-in, licence and download server, which this machine can't reach.
// It signs devices in through a verification page of its own, lists and removes them, and serves
// downloads from the folder given as --files (default: ./downloads). As a licence server it always
// refuses: no offline key is ever registered, so it has no catalog.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
GarradexApi.Build(args).Run();
public static class GarradexApi {
 sealed class Authorization{public required string Name,Platform,PublicKey;public bool Approved;}
 sealed class Device{public required string Id,Name,Platform;public long LastSeen;}
 public static WebApplication Build(string[] args){
  var app=WebApplication.CreateSlimBuilder(args).Build();var files=Path.GetFullPath(app.Configuration["files"]??"downloads");
  var gate=new object();var authorizations=new Dictionary<string,Authorization>();var userCodes=new Dictionary<string,string>();var devices=new Dictionary<string,Device>();var tokens=new Dictionary<string,string>();
  Device? Caller(HttpRequest request){var header=request.Headers.Authorization.ToString();lock(gate){if(!header.StartsWith("Bearer ")||!tokens.TryGetValue(header[7..],out var id))return null;var device=devices[id];device.LastSeen=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();return device;}}
  app.MapPost("/v1/device/authorizations",(JsonElement body,HttpRequest request)=>{var code=Code();var user=Code();lock(gate){authorizations[code]=new(){Name=Text(body,"name"),Platform=Text(body,"platform"),PublicKey=Text(body,"public_key")};userCodes[user]=code;}return Results.Json(new{device_code=code,verification_uri_complete=$"{request.Scheme}://{request.Host}/device/{user}",expires_in=600,interval=1});});
  app.MapGet("/device/{user}",(string user)=>{lock(gate){if(!userCodes.Remove(user,out var code))return Results.NotFound();authorizations[code].Approved=true;}return Results.Text("Sign-in approved. You can return to GARRADEX HUB.");});
  app.MapPost("/v1/device/token",(JsonElement body)=>{var code=Text(body,"device_code");lock(gate){if(!authorizations.TryGetValue(code,out var authorization)||!Verify(authorization.PublicKey,"garradex-device-token:"+code,Text(body,"proof")))return Results.BadRequest(new{error="invalid_grant"});if(!authorization.Approved)return Results.Json(new{error="authorization_pending"},statusCode:428);authorizations.Remove(code);var device=new Device{Id="dev_"+Code(),Name=authorization.Name,Platform=authorization.Platform,LastSeen=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};devices[device.Id]=device;var token=Code();tokens[token]=device.Id;return Results.Json(new{access_token=token});}});
  app.MapPost("/v1/device/offline-key",(HttpRequest request)=>Caller(request) is null?Results.Unauthorized():Results.Json(new{registered=false}));
  app.MapGet("/v1/devices",(HttpRequest request)=>{if(Caller(request) is not {} caller)return Results.Unauthorized();lock(gate)return Results.Json(new{current_device_id=caller.Id,device_limit=5,offline_cache_seconds=604800,devices=devices.Values.Select(d=>new{id=d.Id,name=d.Name,platform=d.Platform,status="active",last_seen_at=d.LastSeen}).ToArray()});});
  app.MapDelete("/v1/devices/{id}",(string id,HttpRequest request)=>{if(Caller(request) is null)return Results.Unauthorized();lock(gate){if(!devices.Remove(id))return Results.NotFound();foreach(var token in tokens.Where(t=>t.Value==id).Select(t=>t.Key).ToArray())tokens.Remove(token);}return Results.Json(new{removed=id});});
  app.MapGet("/v1/downloads/{id}",(string id,HttpRequest request)=>Caller(request) is null?Results.Unauthorized():Download(files,id));
  app.MapGet("/v1/downloads/hub/{id}",(string id)=>Download(files,id));
  return app;
 }
 static IResult Download(string files,string id){var path=Path.Combine(files,id);return File.Exists(path)?Results.File(path,"application/octet-stream"):Results.NotFound();}
 static string Code()=>Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
 static string Text(JsonElement body,string name)=>body.GetProperty(name).GetString()??throw new BadHttpRequestException("Missing "+name+".");
 static bool Verify(string publicKey,string message,string proof){var point=Convert.FromBase64String(publicKey);using var key=ECDsa.Create(new ECParameters{Curve=ECCurve.NamedCurves.nistP256,Q=new(){X=point[1..33],Y=point[33..]}});return key.VerifyData(Encoding.UTF8.GetBytes(message),Convert.FromBase64String(proof),HashAlgorithmName.SHA256);}
}
