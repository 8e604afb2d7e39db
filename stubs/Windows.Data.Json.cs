// A stand-in for Windows.Data.Json, the JSON API of WinRT, which only Windows has. It keeps its
// values as System.Text.Json nodes, which do the escaping and give compact JSON.
using Nodes = System.Text.Json.Nodes;

namespace Windows.Data.Json;

/// <summary>
/// JSON 值
/// </summary>
public class JsonValue
{
	internal Nodes.JsonNode node;

	public static JsonValue CreateStringValue(string input) => new() { node = Nodes.JsonValue.Create(input) };

	public string Stringify() => node.ToJsonString();
}

/// <summary>
/// JSON 对象，键按加入的顺序输出
/// </summary>
public class JsonObject : JsonValue
{
	public JsonObject() => node = new Nodes.JsonObject();

	public JsonValue this[string key]
	{
		set => node[key] = value.node;
	}
}

/// <summary>
/// JSON 数组
/// </summary>
public class JsonArray : JsonValue
{
	public JsonArray() => node = new Nodes.JsonArray();

	public int Count => node.AsArray().Count;

	public void Add(JsonValue value) => node.AsArray().Add(value.node);
}
