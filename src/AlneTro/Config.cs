using System;

namespace AlneTro
{
    /// <summary>
    /// ============================================================
    ///  CONFIGURACAO DO LAUNCHER — EDITE SO ESTE ARQUIVO POR SERVIDOR
    /// ------------------------------------------------------------
    ///  Para clonar o launcher para outro servidor, mude apenas os
    ///  valores abaixo.
    /// ============================================================
    /// </summary>
    internal static class Config
    {
        // ---------------- IDENTIDADE DO SERVIDOR ----------------
        // Nome do servidor.
        public static readonly string ServerName = "IXBENO";

        // Subtitulo curto (ex.: versao do cliente).
        public static readonly string Tagline = "Tibia 8.60";

        // Conta/organizacao e repositorio do GitHub onde as ATUALIZACOES
        // do jogo ficam publicadas.
        public static readonly string Owner = "servidor-exemplo";
        /// <summary>
        /// Owner and Repo are placed into the API path without escaping, so they must be plain
        /// GitHub names. Only Tag is escaped.
        /// </summary>
        public static readonly string Repo = "jogo-cliente";

        // Release de onde baixar o jogo: "latest" (release marcada como
        // "latest" no GitHub) ou uma tag fixa, ex.: "v8.60".
        public static readonly string Tag = "cliente";

        // Endereco da API de releases do GitHub. A variavel de ambiente
        // ALNETRO_API aponta o launcher para outro servidor (ex.: testes).
        public static readonly string ApiUrl =
            Environment.GetEnvironmentVariable("ALNETRO_API") ?? "https://api.github.com";

        // Arquivo do cliente que o botao JOGAR abre.
        public static readonly string ClientExe = "Tibia.exe";
        // Linha de comando opcional, ex.: "host 203.0.113.1 7171 8.60"
        public static readonly string ClientArgs = "";

        // Links do rodape. Deixe string.Empty para ocultar.
        public static readonly string SiteUrl = "";
        public static readonly string DiscordUrl = "";

        // O launcher fecha ao clicar em JOGAR?
        public static readonly bool CloseOnLaunch = true;

        // Arquivos que o launcher PRESERVA na pasta de instalacao: se ja
        // existirem, ele nao os confere nem os baixa de novo.
        public static readonly string[] PreservedFiles =
        {
            "Tibia.exe"
        };

        /// <summary>
        /// Matching ignores case, so an asset named "tibia.exe" also counts as preserved. Run skips
        /// a preserved asset only while the file exists. A missing one is still checked and
        /// downloaded.
        /// </summary>
        public static bool IsPreserved(string name)
        {
            // With an empty PreservedFiles array, every asset is checked.
            foreach (string p in PreservedFiles)
                if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
