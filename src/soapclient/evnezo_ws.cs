/*
 * Command-line client that either submits one message to a SOAP web service or prints a status
 * report from it, depending on the second argument. Main checks the argument count, sets the
 * service URL and dispatches to sendBatch or getMessageStatus, passing them the raw args array,
 * whose positions are fixed by the ARG indices. sendBatch sorts the trailing arguments into e-mail
 * and SMS recipients with getEmailsSMSs and attaches key/value fields from loadData. It echoes the
 * request as XML through object2XMLString, sends it and prints each result. Exceptions raised
 * inside Main's try block end the process with exit code 3, and usage errors exit with 1 or 2.
 */
namespace soapclient
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Positions of the command-line arguments. Indices 5 and 6 have two meanings: campaign id and
    /// first recipient for command E, start and end date for command R.
    /// </summary>
    public class ARG
    {
        public ARG() { }
        public static int URL = 0;
        public static int CMD = 1;
        public static int CLIENT = 2;
        public static int USER = 3;
        public static int PASS = 4;
        public static int IDT_IDCAMPANHA = 5;
        public static int EDT_EMAIL1 = 6;
    }

    class MainClass
    {
        static System.Net.Security.RemoteCertificateValidationCallback CertValidation = null;

        /// <summary>
        /// Serializes with the object's runtime type, so any pack class can be echoed; the result
        /// is the whole XML document, declaration included.
        /// </summary>
        static string object2XMLString(Object classObject)
        {
            string result = null;
            XmlSerializer xmlSerializer = new XmlSerializer(classObject.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, classObject);
                // Serialize leaves the stream at its end, so without rewinding, ReadToEnd would
                // return an empty string.
                memoryStream.Position = 0;
                result = new StreamReader(memoryStream).ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// Returns one {key, value} pair per usable line of dados.csv in the working directory. If
        /// the file cannot be read, it returns the built-in sample fields instead.
        /// </summary>
        static string [][] loadData()
        {
            string FILENAME = "dados.csv";
            string[] lines = null;
            string[][] campos = null;
            // Carrega os dados enviaseremos a partir do arquivo CSV "dados.csv"
            try
            {
                lines = System.IO.File.ReadAllLines(FILENAME);
                // The array is sized by the line count, but skipped lines are not compacted, so
                // they leave null entries at the end. For example, three lines where one has no
                // ';' give campos[2] == null.
                campos = new string[lines.Length][];
                int i = 0;
                foreach (string line in lines)
                {
                    // There is no quoting, so a value cannot contain ';'. Columns after the second
                    // are dropped.
                    string[] c = line.Split(';');
                    if (c.Length < 2) continue;
                    campos[i++] = new string[] { c[0], c[1] };
                }
            }
            catch (Exception)
            {
                // caso falhe o nescessario ler do arquivo, envia os dados de teste abaixo
                campos = new string[][]{
                    new string[]{ "envio_formato",   "EMAIL" },
                    new string[]{ "envio_terminal",   "0000005957869" },
                    new string[]{ "nome_sacado",   "FULANO DE TAL" },
                    new string[]{ "endereco",   "RUA EXEMPLO 100 APT 1" },
                    new string[]{ "bairro",   "BAIRRO EXEMPLO" },
                    new string[]{ "cidade",   "RIO DE JANEIRO" },
                    new string[]{ "estado",   "RJ" },
                    new string[]{ "cep",   "00000000" },
                    new string[]{ "cpf",   "00000000000" },
                    new string[]{ "banco",   "33" },
                    new string[]{ "banco_d",   "7" },
                    new string[]{ "nome_cedente",   "TALVEVEX Adm. de Consórcios Ltda" },
                    new string[]{ "agencia",   "3689" },
                    new string[]{ "codigo_cedente",   "8358532" },
                    new string[]{ "num_doc",   "0000005957869" },
                    new string[]{ "data_doc",   "15/06/2018" },
                    new string[]{ "data_processamento",   "15/06/2018" },
                    new string[]{ "nosso_numero",   "101 / 0000005957869" },
                    new string[]{ "vencimento",   "15/06/2018" },
                    new string[]{ "carteira",   "101" },
                    new string[]{ "esp_doc",   "RC " },
                    new string[]{ "esp_moeda",   "R$" },
                    new string[]{ "aceite",   "N" },
                    new string[]{ "local_pagamento",   "PAGÁVEL PREFERENCIALMENTE EM QUALQUER AGÊNCIA SANTANDER" },
                    new string[]{ "codigo_barra",   "03396755600009737689835853200000059578690101" },
                    new string[]{ "linha_digitavel",   "03399.83587  53200.000056  95786.901017 6  75560000973768" },
                    new string[]{ "qtd",   "1" },
                    new string[]{ "valor_unitario",   "" },
                    new string[]{ "valor_documento",   "R$ 9.737,68" },
                    new string[]{ "valor_abatimento",   "" },
                    new string[]{ "valor_desconto",   "" },
                    new string[]{ "valor_mora",   "" },
                    new string[]{ "valor_juros",   "" },
                    new string[]{ "valor_cobrado",   "R$ 9.737,68" },
                    new string[]{ "imagem_0",   "33_0.jpg" },
                    new string[]{ "imagem_1",   "33_0.jpg" },
                    new string[]{ "mensagem_1",   "ANTECIPAÇÃO" },
                    new string[]{ "mensagem_2",   "" },
                    new string[]{ "mensagem_3",   "Grupo: 081177 Cota: 0228-00" },
                    new string[]{ "mensagem_4",   "Assembleia: 066 - 15/06/2018" }
                };
            }
            return campos;
        }


        static int getEmailsSMSs(string[] args, System.Collections.Generic.List<string> emails, System.Collections.Generic.List<string> smss)
        {
            for (int i = ARG.EDT_EMAIL1; i < args.Length; i++)
            {
                if (args[i].IndexOf('@') > 0)
                    emails.Add(args[i]);
                else
                    smss.Add(args[i]);
            }
            return args.Length - ARG.EDT_EMAIL1;
        }

        /// <summary>
        /// Sends a single message to every recipient given on the command line and returns the
        /// number of results the service reported.
        /// </summary>
        public static int sendBatch(evneZo evnezo, string clientId, string user, string pass, string[] args)
        {
            var pack = new MessageBatchPack();
            var emails = new System.Collections.Generic.List<string>();
            var smss = new System.Collections.Generic.List<string>();
            MessageResult[] result;

            // The returned count is not needed, because the lists themselves carry the recipients.
            getEmailsSMSs(args, emails, smss);

            pack.message = new Message[] { new Message() };
            pack.message[0].localId = "ID da solicitacao no sistema consumidor";  // ID seu, para identificar a mensagem

            pack.message[0].nome = "Teste C# evneZo";
            pack.message[0].email = emails.ToArray();
            pack.message[0].sms = smss.ToArray();

            // A non-numeric campaign argument makes Convert.ToInt32 throw a FormatException, which
            // Main reports with exit code 3.
            pack.message[0].idcampanha = Convert.ToInt32(args[ARG.IDT_IDCAMPANHA]);      // destinar a mensagem a campanha de id N  ## QUAL O ID ENTEM NO SEU PAINEL

            string[][] data = loadData();
            Binding[] binds = new Binding[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Skips the null tail entries left by loadData, so the matching binds slots stay
                // null.
                if (data[i] == null) continue;
                binds[i] = new Binding();
                binds[i].key = data[i][0];
                binds[i].val = data[i][1];
            }

            // Identificação e senha para acesso a webservice
            pack.clientId = clientId;
            pack.user = user;
            pack.pass = pass;

            pack.message[0].field = binds;

            // The password is blanked only while the pack is printed, keeping it out of the
            // console echo, and is restored before the real call.
            pack.pass = null;
            Console.WriteLine(object2XMLString(pack));
            pack.pass = pass;
            result = evnezo.sendBatch(pack);

            for (int i = 0; i < result.Length; i++)
            {
                Console.WriteLine("\n({0}) LocalId: {1}", i, result[i].localId);
                // A positive id marks a message the service accepted; otherwise the message text
                // holds the error.
                if (result[i].id > 0)
                {
                    Console.WriteLine("({0}) id: {1}", i, result[i].id);
                    Console.WriteLine("({0}) Tipo: {1}", i, result[i].tipo);
                    Console.WriteLine("({0}) Destino: {1}", i, result[i].destino);
                    Console.WriteLine("({0}) Descricao: {1}", i, result[i].message);
                }
                else
                {
                    Console.WriteLine("({0}) Error: {1}", i, result[i].message);
                }
            }
            return result.Length;
        }

        /// <summary>
        /// Prints up to 100 status rows as semicolon-separated text with a header line and returns
        /// the row count. Optional args[5] and args[6] give the begin and end of the range.
        /// </summary>
        public static int getMessageStatus(evneZo evnezo, string clientId, string user, string pass, string[] args)
        {
            var pack = new MessageGetStatusPack();
            pack.clientId = clientId;
            pack.user = user;
            pack.pass = pass;
            pack.limit = 100;
            pack.tipo = evneZoTipoEnvio.TODOS;
            if (args.Length > ARG.IDT_IDCAMPANHA) pack.begin = args[ARG.IDT_IDCAMPANHA];
            if (args.Length > ARG.EDT_EMAIL1) pack.end = args[ARG.EDT_EMAIL1];
            // A null reply is treated as an empty report, so only the header is printed and 0 is
            // returned.
            MessageStatus [] result = evnezo.getMessageStatus(pack) ?? new MessageStatus[0];
            Console.WriteLine("localId;id;status;descricao;tipo;recebimento;envio;Lido;");
            for (int i = 0; i < result.Length; i++)
            {
                Console.WriteLine("{0};{1};{2};{3};{4};{5};{6};{7};",
                    result[i].localId,
                    result[i].id,
                    result[i].status,
                    result[i].descricao,
                    result[i].tipo,
                    result[i].recebimento,
                    result[i].envio,
                    result[i].leitura);
            }
            return result.Length;
        }

        public static void Main(string[] args)
        {
            // Fewer than five arguments means URL, command, client, user or password is missing,
            // so the program prints usage and exits with code 1.
            if (args.Length < ARG.IDT_IDCAMPANHA)
            {
                Console.WriteLine("\nevneZo WebService - Teste");
                Console.WriteLine("\nUso:");
                Console.WriteLine("\tshell$ brivino.exe <URL> <Envio|Relatorio> <Client ID> <USER> <PASS> [Data Inicio|Id campanha] [Data fim|Email1|SMS1] [Email2|SMS2] ...  [Email N|SMS N]\n");
                Console.WriteLine("\nExemplos:");
                Console.WriteLine("\tshell$ brivino.exe https://evnezo.example/ws.php E \"Cliente\" usuario \"12345\" 27 \"usuario@dominio.example\" 11900000000\n");
                Console.WriteLine("\tshell$ brivino.exe https://evnezo.example/ws.php R \"Cliente\" usuario \"12345\" \"2013-09-16 00:00:00\" \"2013-09-16 23:59:59\"\n");
                Console.WriteLine("\nCampos adicionais podem ser definidos no arquivo 'dados.csv'\n");

                Environment.Exit(1);
            }
            // Set before any request, so the service calls go through this callback. It accepts a
            // server certificate only when no SSL policy error was reported.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };

            evneZo evnezo;
            string clientId = args[ARG.CLIENT];
            string user = args[ARG.USER];
            string pass = args[ARG.PASS];

            try
            {
                evnezo = new evneZo();
                // An empty URL argument keeps the default address set in the evneZo constructor.
                if (args[ARG.URL].Length > 0) evnezo.Url = args[ARG.URL];

                // The command match is case-sensitive, so "e" or "r" falls to default. The process
                // then prints the message and ends normally with exit code 0.
                switch (args[ARG.CMD])
                {
                    case "E":
                        // The first check lets exactly five arguments through. Sending needs a
                        // sixth (campaign id), so that case exits with code 2.
                        if (args.Length <= ARG.IDT_IDCAMPANHA)
                        { 
                            Console.WriteLine("\nFaltam campos EMAIL e IDCampanha...\n");
                            Environment.Exit(2);
                        }
                        else
                        {
                            sendBatch(evnezo, clientId, user, pass, args);
                        }
                        break;
                    case "R":
                        // Report mode needs no extra arguments; with only five, begin and end stay
                        // unset.
                        getMessageStatus(evnezo, clientId, user, pass, args);
                        break;
                    default:
                        Console.WriteLine("Comando invalido."); 
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether SOAP, network or parsing, is reduced to its message text,
                // and the process ends with exit code 3.
                Console.WriteLine(ex.Message);
                Environment.Exit(3);
            }

        }
    }
}
