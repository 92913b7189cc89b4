/*
 * Sets a JSON schema object's "required" array from the given names and returns the object for
 * chaining.
 */
namespace LuaMechanic;

using System.Text.Json.Nodes;

static class JsonSchemaExt
{
    public static JsonObject Req(this JsonObject o, params string[] names)
    {
        var a = new JsonArray();
        foreach (var n in names) { a.Add(n); }
        o["required"] = a;
        return o;
    }
}
