/*
 * Holds a password as plain text in memory but writes it out only in encrypted form. XML
 * serialization writes the StringEncryptor output of the UTF-16 bytes as base64 element content.
 * The JSON converter on Password wraps the same encrypted bytes in an object with one property.
 * Reading reverses each path: decrypt, then decode UTF-16. The TypeConverter maps between plain
 * strings and PasswordString instances.
 */
namespace Model;

using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;

public class PasswordString : IXmlSerializable
{
    public PasswordString()
    {
        Password = "";
    }

    public PasswordString(string password)
    {
        Password = password;
    }

    [JsonConverter(typeof(JsonPasswordStringConverter))]
    public string Password { get; set; }

    public XmlSchema? GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
        using var ms = new MemoryStream();
        // Reads the base64 content in 1024-byte chunks until a read returns 0, which marks the end
        // of the element's content.
        while (true)
        {
            var buffer = new byte[1024];
            var bytesRead = reader.ReadElementContentAsBase64(buffer, 0, 1024);
            if (bytesRead == 0)
                break;
            ms.Write(buffer, 0, bytesRead);
        }

        // Decodes with Encoding.Unicode to mirror WriteXml; any other encoding would garble the
        // text.
        Password = Encoding.Unicode.GetString(StringEncryptor.Decrypt(ms.ToArray()));
    }

    public void WriteXml(XmlWriter writer)
    {
        var data = StringEncryptor.Encrypt(Encoding.Unicode.GetBytes(Password));
        writer.WriteBase64(data, 0, data.Length);
    }
}

public class JsonPasswordStringConverter : JsonConverter
{
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is not string)
            throw new ApplicationException("Expected string");

        writer.WriteStartObject();
        writer.WritePropertyName("password");
        // Newtonsoft writes a byte array as a base64 string, so the output looks like {"password":
        // "<base64>"}.
        writer.WriteValue(StringEncryptor.Encrypt(Encoding.Unicode.GetBytes((string)value)));
        writer.WriteEndObject();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Accepts only the object shape WriteJson produces; any other layout throws. The
        // property's name itself is not checked.
        if (reader.TokenType != JsonToken.StartObject)
            throw new ApplicationException("No start object token");
        reader.Read();
        if (reader.TokenType != JsonToken.PropertyName)
            throw new ApplicationException("No property name token");
        // Decodes the base64 string value back into the encrypted bytes.
        var encryptedBytes = reader.ReadAsBytes();
        reader.Read();
        if (reader.TokenType != JsonToken.EndObject)
            throw new ApplicationException("No end object token");

        var password = StringEncryptor.Decrypt(encryptedBytes);
        return Encoding.Unicode.GetString(password);
    }

    public override bool CanConvert(Type objectType)
    {
        // Limited to strings, matching the string-typed Password property that carries this
        // converter.
        return objectType == typeof(string);
    }
}

public class PasswordStringTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? value)
    {
        // A value that is not a string becomes a PasswordString whose Password is null.
        return new PasswordString(value as string);
    }

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
    {
        return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type? destinationType)
    {
        // Returns the plain, unencrypted password, or an empty string when the value is null or
        // not a PasswordString.
        return ((value as PasswordString)?.Password) ?? "";
    }
}
