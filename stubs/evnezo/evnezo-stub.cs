// Stand-in for the evneZo messaging web service, which can't be had here: a small SOAP 1.1
// server on a loopback prefix that answers the sendBatch and getMessageStatus calls of the
// generated proxy (src/brivino.cs) and keeps what it receives in memory while it runs.
namespace evnezostub
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    [XmlRoot("MessageResultArray", Namespace = "urn:evneZo")]
    public class MessageResultArray
    {
        [XmlElement("result")]
        public MessageResult[] result;
    }

    [XmlRoot("MessageStatusArray", Namespace = "urn:evneZo")]
    public class MessageStatusArray
    {
        [XmlElement("message")]
        public MessageStatus[] message;
    }

    class MainClass
    {
        const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        const string NS = "urn:evneZo";
        const string ACESSO_NEGADO = "Acesso negado: cliente, usuario ou senha invalidos";

        static string clientId, user, pass;
        static List<MessageStatus> records = new List<MessageStatus>();

        static bool acessoValido(string c, string u, string p)
        {
            return c == clientId && u == user && p == pass;
        }

        static MessageResultArray sendBatch(MessageBatchPack pack)
        {
            var results = new List<MessageResult>();
            foreach (Message m in pack.message ?? new Message[0])
            {
                var destinos = new List<KeyValuePair<evneZoTipoEnvio, string>>();
                foreach (string e in m.email ?? new string[0]) destinos.Add(new KeyValuePair<evneZoTipoEnvio, string>(evneZoTipoEnvio.EMAIL, e));
                foreach (string s in m.sms ?? new string[0]) destinos.Add(new KeyValuePair<evneZoTipoEnvio, string>(evneZoTipoEnvio.SMS, s));

                string erro = null;
                if (!acessoValido(pack.clientId, pack.user, pack.pass)) erro = ACESSO_NEGADO;
                else if (destinos.Count == 0) erro = "Mensagem sem email ou sms de destino";
                if (erro != null)
                {
                    results.Add(new MessageResult { id = 0, localId = m.localId, message = erro });
                    continue;
                }
                foreach (var d in destinos)
                {
                    var r = new MessageStatus
                    {
                        id = records.Count + 1,
                        localId = m.localId,
                        idcampanha = m.idcampanha,
                        status = evneZoStatus.evneZoStatusFila,
                        descricao = "Mensagem na fila de envio",
                        tipo = d.Key,
                        destino = d.Value,
                        recebimento = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    };
                    records.Add(r);
                    results.Add(new MessageResult { id = r.id, localId = r.localId, tipo = r.tipo, destino = r.destino, message = r.descricao });
                }
            }
            return new MessageResultArray { result = results.ToArray() };
        }

        static MessageStatusArray getMessageStatus(MessageGetStatusPack pack)
        {
            if (!acessoValido(pack.clientId, pack.user, pack.pass))
                throw new Exception(ACESSO_NEGADO);
            DateTime begin = pack.begin == null ? DateTime.MinValue : DateTime.Parse(pack.begin, CultureInfo.InvariantCulture);
            DateTime end = pack.end == null ? DateTime.MaxValue : DateTime.Parse(pack.end, CultureInfo.InvariantCulture);
            var found = records.Where(r =>
            {
                DateTime recebimento = DateTime.Parse(r.recebimento, CultureInfo.InvariantCulture);
                return recebimento >= begin && recebimento <= end &&
                    (pack.tipo == evneZoTipoEnvio.TODOS || r.tipo == pack.tipo);
            });
            return new MessageStatusArray { message = found.Take(pack.limit).ToArray() };
        }

        static object unpack(XmlElement call, Type type)
        {
            XmlElement pack = call["pack", NS];
            if (pack == null) throw new Exception("Falta o elemento pack");
            var serializer = new XmlSerializer(type, new XmlRootAttribute("pack") { Namespace = NS });
            return serializer.Deserialize(new XmlNodeReader(pack));
        }

        static object answer(Stream request)
        {
            var doc = new XmlDocument();
            doc.Load(request);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", SOAP);
            var call = doc.SelectSingleNode("/soap:Envelope/soap:Body/*", ns) as XmlElement;
            if (call != null && call.NamespaceURI == NS && call.LocalName == "sendBatch")
                return sendBatch((MessageBatchPack)unpack(call, typeof(MessageBatchPack)));
            if (call != null && call.NamespaceURI == NS && call.LocalName == "getMessageStatus")
                return getMessageStatus((MessageGetStatusPack)unpack(call, typeof(MessageGetStatusPack)));
            throw new Exception("Operacao desconhecida");
        }

        static void reply(HttpListenerContext ctx)
        {
            var body = new StringWriter();
            using (var w = XmlWriter.Create(body, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("soap", "Envelope", SOAP);
                w.WriteStartElement("soap", "Body", SOAP);
                try
                {
                    object result = answer(ctx.Request.InputStream);
                    var names = new XmlSerializerNamespaces();
                    names.Add("", NS);
                    new XmlSerializer(result.GetType()).Serialize(w, result, names);
                    ctx.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    w.WriteStartElement("soap", "Fault", SOAP);
                    w.WriteElementString("faultcode", "soap:Client");
                    w.WriteElementString("faultstring", (ex.InnerException ?? ex).Message);
                    w.WriteEndElement();
                    ctx.Response.StatusCode = 500;
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Uso: evnezo-stub.exe <prefixo, ex. http://127.0.0.1:8088/> <Client ID> <USER> <PASS>");
                Environment.Exit(1);
            }
            clientId = args[1];
            user = args[2];
            pass = args[3];
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("evneZo (stand-in) ouvindo em {0}", args[0]);
            while (true) reply(listener.GetContext());
        }
    }
}
