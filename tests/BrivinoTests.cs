/*
 * Runs the command-line program in-process through Brivino.Run, which takes optional CSV data text
 * (or null), the service URL and the command arguments, and checks its exit code and printed
 * output. The send and report tests each open a new Stub in a using block and take its Url as the
 * service address. A report test first sends through that same stub, so the records it lists come
 * from that send; the id assertions expect numbering to start at 1 within each block.
 */
namespace brivino.Tests
{
    using System.Linq;
    using Xunit;

    public class UsoTests
    {
        [Fact]
        public void PoucosArgumentosMostramUsoEComandoDesconhecidoEInvalido()
        {
            // Only two arguments follow the URL, too few for any command, so the usage text and
            // exit code 1 are expected.
            var uso = Brivino.Run(null, "http://127.0.0.1:1/", "E", "Cliente");
            Assert.Equal(1, uso.ExitCode);
            Assert.Contains("Uso:", uso.Output);

            // X is no known command, so even with full credentials the output must call it
            // invalid.
            var invalido = Brivino.Run(null, "http://127.0.0.1:1/", "X", "Cliente", "usuario", "segredo");
            Assert.Contains("Comando invalido.", invalido.Output);
        }
    }

    public class EnvioTests
    {
        [Fact]
        public void EmailESmsSaoAceitosSemMostrarASenha()
        {
            using (var stub = new Stub())
            {
                // One email and one SMS under campaign 27 give two results, indexed (0) and (1)
                // with ids 1 and 2, email first. The printed request must show the campaign and
                // the example data field but never the password.
                var r = Brivino.Run(null, stub.Url, "E", "Cliente", "usuario", "segredo", "27", "usuario@dominio.example", "11900000000");
                Assert.Contains("(0) id: 1", r.Output);
                Assert.Contains("(0) Tipo: EMAIL", r.Output);
                Assert.Contains("(0) Destino: usuario@dominio.example", r.Output);
                Assert.Contains("(1) id: 2", r.Output);
                Assert.Contains("(1) Tipo: SMS", r.Output);
                Assert.Contains("(1) Destino: 11900000000", r.Output);
                Assert.Contains("<id-campanha>27</id-campanha>", r.Output);
                Assert.Contains("<key>nome_sacado</key>", r.Output);
                Assert.DoesNotContain("segredo", r.Output);
            }
        }

        [Fact]
        public void CamposDeDadosCsvSubstituemOsDeExemplo()
        {
            using (var stub = new Stub())
            {
                // Each line is key;value. The first line replaces the example nome_sacado value.
                // The line without a separator must not stop the send, since id 1 is still
                // expected. In "cidade;NITEROI;extra" only the first two fields count, so "extra"
                // must not appear.
                var r = Brivino.Run("nome_sacado;BELTRANO\nlinha sem separador\ncidade;NITEROI;extra\n",
                    stub.Url, "E", "Cliente", "usuario", "segredo", "27", "usuario@dominio.example");
                // Carriage returns are removed so the key-then-value check holds whatever line
                // ending the output uses.
                Assert.Contains("<key>nome_sacado</key>\n      <val>BELTRANO</val>", r.Output.Replace("\r", ""));
                Assert.Contains("<key>cidade</key>\n      <val>NITEROI</val>", r.Output.Replace("\r", ""));
                Assert.DoesNotContain("FULANO DE TAL", r.Output);
                Assert.DoesNotContain("extra", r.Output);
                Assert.Contains("(0) id: 1", r.Output);
            }
        }

        [Fact]
        public void ErrosDoEnvio()
        {
            using (var stub = new Stub())
            {
                // Without a campaign argument the program stops with exit code 2 before sending.
                var semCampanha = Brivino.Run(null, stub.Url, "E", "Cliente", "usuario", "segredo");
                Assert.Equal(2, semCampanha.ExitCode);
                Assert.Contains("Faltam campos", semCampanha.Output);

                // A campaign with no destination still reaches the service, which answers with an
                // error for message 0 instead of an id.
                var semDestino = Brivino.Run(null, stub.Url, "E", "Cliente", "usuario", "segredo", "27");
                Assert.Contains("(0) Error: ", semDestino.Output);

                // A wrong password gives an error result for message 0 and no id line at all.
                var senhaErrada = Brivino.Run(null, stub.Url, "E", "Cliente", "usuario", "errada", "27", "usuario@dominio.example");
                Assert.Contains("(0) Error: ", senhaErrada.Output);
                Assert.DoesNotContain("(0) id:", senhaErrada.Output);
            }
        }
    }

    public class RelatorioTests
    {
        /// <summary>
        /// The report's first line, trailing separator included.
        /// </summary>
        const string Cabecalho = "localId;id;status;descricao;tipo;recebimento;envio;Lido;";

        static string[] lines(string output)
        {
            // Splits on \n, trims any \r and drops blank lines, so the comparisons ignore line
            // endings and a final newline.
            return output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        [Fact]
        public void RelatorioListaCadaEnvioDoPeriodo()
        {
            using (var stub = new Stub())
            {
                Brivino.Run(null, stub.Url, "E", "Cliente", "usuario", "segredo", "27", "usuario@dominio.example", "11900000000");
                // The period from 2000 to 2100 covers the send just made. The expected 3 lines are
                // the header plus one row per destination, in id order: email, then SMS. Each row
                // starts with the localId text and the queued status.
                var r = lines(Brivino.Run(null, stub.Url, "R", "Cliente", "usuario", "segredo", "2000-01-01 00:00:00", "2100-01-01 00:00:00").Output);
                Assert.Equal(3, r.Length);
                Assert.Equal(Cabecalho, r[0]);
                Assert.StartsWith("ID da solicitacao no sistema consumidor;1;evneZoStatusFila;", r[1]);
                Assert.Contains(";EMAIL;", r[1]);
                Assert.StartsWith("ID da solicitacao no sistema consumidor;2;evneZoStatusFila;", r[2]);
                Assert.Contains(";SMS;", r[2]);
            }
        }

        [Fact]
        public void PeriodoSemEnvioESenhaErrada()
        {
            using (var stub = new Stub())
            {
                Brivino.Run(null, stub.Url, "E", "Cliente", "usuario", "segredo", "27", "usuario@dominio.example");
                // A one-day window in 2000 excludes messages received now, so only the header is
                // expected.
                var vazio = Brivino.Run(null, stub.Url, "R", "Cliente", "usuario", "segredo", "2000-01-01 00:00:00", "2000-01-02 00:00:00");
                Assert.Equal(new[] { Cabecalho }, lines(vazio.Output));

                // With a wrong password and no dates, the output is the access-denied message
                // alone, with no header.
                var senhaErrada = Brivino.Run(null, stub.Url, "R", "Cliente", "usuario", "errada");
                Assert.Equal(new[] { "Acesso negado: cliente, usuario ou senha invalidos" }, lines(senhaErrada.Output));
            }
        }
    }
}
