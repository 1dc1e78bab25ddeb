using System.Net;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using garretec.system.text.json;
using garretec.system.text.json.Serialization;
using Xunit;

namespace garretec.system.text.json.Tests;

public enum State { Idle, Busy }

public class Job
{
    public string? Name { get; set; }
    public State State { get; set; }
    public DateTime When { get; set; }
    public SecureString? Secret { get; set; }
}

public class Stamp
{
    [JsonConverter(typeof(MicrosoftJsonDateFormatConverter))] public DateTime When { get; set; }
}

public class JsonTests
{
    [Fact]
    public void Helpers_WriteIndented_AndReadCamelCaseAndEnumNumbers()
    {
        var text = JsonSerializerUtil.SerializeToString(new Job { Name = "a", State = State.Busy });
        Assert.Contains("\n", text);
        Assert.Equal(State.Busy, JsonSerializerUtil.DeserializeString<Job>(text)!.State);

        var job = (Job)JsonSerializerUtil.DeserializeString("{\"name\":\"b\",\"state\":1}", typeof(Job))!;
        Assert.Equal(("b", State.Busy), (job.Name, job.State));
        Assert.Equal(State.Busy, JsonSerializerUtil.DeserializeString<Job>("{\"STATE\":\"busy\"}")!.State);
    }

    [Fact]
    public void Files_RoundTrip_WithCallerOptions()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("json").FullName, "job.json");
        var options = new JsonSerializerOptions();
        options.Converters.Add(new SecureStringConverter());
        JsonSerializerUtil.SerializeToFile(file, new Job { Name = "f", Secret = new NetworkCredential("", "s3").SecurePassword }, options);

        var viaExtension = file.DeserializeFile<Job>(options)!;
        var viaType = (Job)JsonSerializerUtil.DeserializeFile(file, typeof(Job), options)!;
        Assert.Equal(("f", "s3"), (viaExtension.Name, new NetworkCredential("", viaExtension.Secret).Password));
        Assert.Equal("f", viaType.Name);
    }

    [Fact]
    public void DateConverter_WritesMsForm_AndReadsMsOffsetAndIsoForms()
    {
        var when = new DateTime(2020, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        var json = JsonSerializer.Serialize(new Stamp { When = when });
        Assert.Equal("{\"When\":\"/Date(1577934245006)/\"}", json);
        Assert.Equal(when, JsonSerializer.Deserialize<Stamp>(json)!.When.ToUniversalTime());

        // The offset names the writer's zone; the milliseconds still count from 1970 UTC.
        var withOffset = JsonSerializer.Deserialize<Stamp>("{\"When\":\"/Date(1577934245006+0100)/\"}")!;
        Assert.Equal(json, JsonSerializer.Serialize(withOffset));

        var iso = JsonSerializer.Deserialize<Stamp>("{\"When\":\"2020-01-02T03:04:05.006Z\"}")!;
        Assert.Equal(when, iso.When.ToUniversalTime());
    }
}
