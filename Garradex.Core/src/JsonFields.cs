/*
 * Reads typed fields from JSON. A field that is absent or of another kind, or any field of a
 * non-object, counts as missing, so S and N throw and Optional gives null.
 */
using System.Text.Json;
namespace Garradex;
public static class JsonFields {
 static JsonElement? Field(JsonElement element,string name,JsonValueKind kind)=>element.ValueKind==JsonValueKind.Object&&element.TryGetProperty(name,out var value)&&value.ValueKind==kind?value:null;
 public static string S(JsonElement element,string name)=>Field(element,name,JsonValueKind.String)?.GetString()??throw new InvalidDataException($"Missing text field {name}.");
 /// <summary>
 /// A number with a fraction or outside the long range, such as 1.5, also counts as missing.
 /// </summary>
 public static long N(JsonElement element,string name)=>Field(element,name,JsonValueKind.Number) is {} value&&value.TryGetInt64(out var number)?number:throw new InvalidDataException($"Missing whole number field {name}.");
 public static string? Optional(JsonElement element,string name)=>Field(element,name,JsonValueKind.String)?.GetString();
}
