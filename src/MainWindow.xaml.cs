/*
 * Drives the launcher window. On load it starts the status and news fetch, then runs the updater
 * while a 120 ms timer redraws the phase, the bar, the sizes and a smoothed speed from the
 * updater's counters. A failed update turns the play button into a retry that runs the same path
 * again. A successful one enables play, which starts the game and closes the window. A second
 * timer refreshes status and news every 30 seconds, and the settings panel loads the game's config
 * file into the controls and writes them back. One cancellation source, cancelled on closing,
 * stops a running update.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DOM2Launcher
{
    public partial class MainWindow : Window
    {
        private readonly Updater _updater = new Updater();
        /// <summary>
        /// Cancelled only when the window is closing, so AtualizarAsync can tell a close from a
        /// real failure.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Progress redraw tick; it runs only while AtualizarAsync is in progress.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        private readonly DispatcherTimer _timerStatus = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private bool _lendoStatus;

        // Amostragem de velocidade.
        private DateTime _ultimoTempo = DateTime.UtcNow;
        /// <summary>
        /// True only after RunAsync succeeded; it decides whether the play button plays or retries,
        /// and it pins the bar full.
        /// </summary>
        private bool _pronto = false;
        /// <summary>
        /// Byte count at the last speed sample and the running speed average, both used only by
        /// AtualizarTela.
        /// </summary>
        private long _ultimoBytes = 0;
        private double _velocidade = 0;

        public MainWindow()
        {
            InitializeComponent();
            _timer.Tick += (s, e) => AtualizarTela();

            _timerStatus.Tick += async (s, e) =>
            {
                // A tick that arrives while the previous fetch is still awaiting is dropped rather
                // than run alongside it.
                if (_lendoStatus) return;
                _lendoStatus = true;
                try { await CarregarNoticiasAsync(); }
                finally { _lendoStatus = false; }
            };
            Loaded += async (s, e) =>
            {
                // Started without awaiting, so news and status fill in while the update runs.
                CarregarNoticiasAsync();   // paralelo ao update
                _timerStatus.Start();
                await AtualizarAsync();
            };
            // Cancelling here lets a running update stop; AtualizarAsync then shows nothing,
            // because its cancel catch is filtered on this token.
            Closing += (s, e) => { _timerStatus.Stop(); _cts.Cancel(); };
        }

        private async Task AtualizarAsync()
        {
            // Reset first, so a retry after an error starts from a clean screen with play
            // disabled.
            _pronto = false;
            Erro.Visibility = Visibility.Collapsed;
            Jogar.IsEnabled = false;
            Jogar.Content = "JOGAR";
            _timer.Start();

            try
            {
                var resultado = await _updater.RunAsync(_cts.Token);
                // When the updater reports that the launcher itself was replaced, this process
                // exits instead of enabling play.
                if (resultado == UpdateResult.LauncherUpdated)
                {
                    Application.Current.Shutdown();
                    return;
                }
                _pronto = true;
                Jogar.IsEnabled = true;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // fechou a janela; nada a mostrar
            }
            catch (SecurityException se)
            {
                // Signature or manifest checks failed; the player is told not to use this client.
                MostrarErro("Atualização recusada por segurança: " + se.Message
                    + ". Não jogue com este cliente e avise a equipe no site.");
            }
            catch (HttpRequestException)
            {
                MostrarErro("Não foi possível conectar ao servidor de atualizações. Verifique sua internet.");
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // File-system errors are shown as the system worded them.
                MostrarErro(ex.Message);
            }
            catch (Exception ex)
            {
                MostrarErro("Erro inesperado: " + ex.Message);
            }
            finally
            {
                // Last redraw after the timer stops, so the screen shows the end state, such as a
                // full bar once _pronto is true.
                _timer.Stop();
                AtualizarTela();
            }
        }

        /// <summary>
        /// Logs and shows the message and turns the play button into a retry; JogarClick then sees
        /// _pronto false and runs the update again.
        /// </summary>
        private void MostrarErro(string msg)
        {
            Log.Write("ERRO: " + msg);
            Erro.Text = msg;
            Erro.Visibility = Visibility.Visible;
            Jogar.Content = "TENTAR DE NOVO";
            Jogar.IsEnabled = true;
        }

        private void AtualizarTela()
        {
            Fase.Text = _pronto ? "Tudo atualizado. Bom jogo!" : _updater.Phase;

            // Interlocked.Read returns each 64-bit counter whole, never half-written.
            long baixados = Interlocked.Read(ref _updater.BytesDone);
            long total = Interlocked.Read(ref _updater.BytesTotal);
            // 30 MB of 120 MB gives 0.25. A total of 0 gives 0, which avoids dividing by zero.
            // Once ready the fraction is 1 whatever the counters say.
            double fracao = _pronto ? 1 : (total > 0 ? Math.Min(1, (double)baixados / total) : 0);

            var pai = (FrameworkElement)Barra.Parent;
            // The bar's width is that share of the track's current rendered width.
            Barra.Width = Math.Max(0, pai.ActualWidth * fracao);

            var agora = DateTime.UtcNow;
            double dt = (agora - _ultimoTempo).TotalSeconds;
            // Speed is sampled at least half a second apart, so the 120 ms ticks don't make it
            // jumpy. For example, 3 MB in 0.6 s is 5 MB/s right now; with 10 MB/s stored, the new
            // value is 10×0.7 + 5×0.3 = 8.5 MB/s.
            if (dt >= 0.5)
            {
                // A counter that went down yields 0 instead of a negative speed.
                long delta = Math.Max(0, baixados - _ultimoBytes);
                double instantanea = delta / dt;
                // The first sample is taken as it is; after that, 70% old and 30% new.
                _velocidade = _velocidade == 0 ? instantanea : _velocidade * 0.7 + instantanea * 0.3;
                _ultimoBytes = baixados;
                _ultimoTempo = agora;
            }

            // Details are cleared when done or when no byte total is known.
            if (_pronto || total == 0)
            {
                Detalhe.Text = "";
                return;
            }
            // A phase text starting with "Baixando" shows bytes and speed; any other phase shows
            // file counts.
            if (_updater.Phase.StartsWith("Baixando"))
                Detalhe.Text = Mb(baixados) + " de " + Mb(total) + " · " + Mb((long)_velocidade) + "/s";
            else
                Detalhe.Text = string.Format("{0} de {1} arquivos", _updater.FilesDone, _updater.FilesTotal);
        }

        /// <summary>
        /// Binary units: 1,610,612,736 bytes prints as 1.50 GB and 5,242,880 as 5.0 MB, with the
        /// decimal separator of the current culture.
        /// </summary>
        private static string Mb(long b)
        {
            return b >= 1024L * 1024 * 1024
                ? string.Format("{0:0.00} GB", b / (1024.0 * 1024 * 1024))
                : string.Format("{0:0.0} MB", b / (1024.0 * 1024));
        }

        // ----------------------------------------------------------------
        // JOGAR (ou, depois de erro, "Tentar de novo")
        // ----------------------------------------------------------------
        private async void JogarClick(object sender, RoutedEventArgs e)
        {
            // After an error _pronto is false, so the same button reruns the update instead of
            // playing.
            if (!_pronto)
            {                     // depois de um erro: tenta de novo
                await AtualizarAsync();
                return;
            }

            try
            {
                // If StartGame throws, _pronto is cleared and the button becomes a retry, so the
                // update runs again before the next attempt.
                _updater.StartGame();
                Close();                       // o jogo é filho do processo; o launcher sai
            }
            catch (Exception ex)
            {
                _pronto = false;
                MostrarErro(ex.Message);
            }
        }


        // ---- contrato da /api/launcher ----

        [DataContract]
        private class ApiStatus
        {
            /// <summary>
            /// Nullable members stay null when the JSON leaves them out; MostrarStatus treats a
            /// missing count as 0 or as hidden.
            /// </summary>
            [DataMember(Name = "known")] public bool Known;
            [DataMember(Name = "up")] public bool Up;
            [DataMember(Name = "online")] public int? Online;
            /// <summary>
            /// Only an explicit false switches the display to the 24-hour active count.
            /// </summary>
            [DataMember(Name = "mostrarOnline")] public bool? MostrarOnline;
            [DataMember(Name = "ativos24h")] public int? Ativos24h;
            [DataMember(Name = "recorde")] public int? Recorde;
            [DataMember(Name = "recordeData")] public string RecordeData;
        }

        /// <summary>
        /// Public, with properties, because the news item template binds Id, Title and Date.
        /// </summary>
        [DataContract]
        public class ApiNews
        {
            [DataMember(Name = "id")] public int Id { get; set; }
            [DataMember(Name = "title")] public string Title { get; set; }
            /// <summary>
            /// CarregarNoticiasAsync rewrites this in place into the display form before binding.
            /// </summary>
            [DataMember(Name = "date")] public string Date { get; set; }   // vem "YYYY-MM-DD"
        }

        [DataContract]
        private class ApiLauncher
        {
            [DataMember(Name = "status")] public ApiStatus Status;
            [DataMember(Name = "news")] public ApiNews[] News;
        }

        // ----------------------------------------------------------------
        // STATUS + NOTÍCIAS (/api/launcher; só leitura)
        // ----------------------------------------------------------------
        private async Task CarregarNoticiasAsync()
        {
            // Any failure here, whether network, timeout or bad JSON, only changes the status
            // text; the news and counts already on screen stay.
            try
            {
                var url = new Uri("https://game-portal.example/api/launcher");
                Config.RequireSecure(url);
                // A new client is made for each call, with a 10-second limit on the whole request.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                using (var s = await http.GetStreamAsync(url))
                {
                    var ser = new DataContractJsonSerializer(typeof(ApiLauncher));
                    // The status is applied first, so it updates even when the news list is empty.
                    var data = (ApiLauncher)ser.ReadObject(s);

                    MostrarStatus(data.Status);

                    // Missing news counts as an empty list for the empty-state message.
                    var lista = data.News ?? new ApiNews[0];
                    // Only strings of at least 10 characters are rearranged, by fixed positions;
                    // null or shorter dates are shown as sent.
                    foreach (var n in lista)
                        if (n.Date != null && n.Date.Length >= 10)
                            n.Date = n.Date.Substring(8, 2) + "/" + n.Date.Substring(5, 2) + "/" + n.Date.Substring(0, 4); // dd/mm/aaaa
                    Noticias.ItemsSource = data.News;
                    SemNoticias.Visibility = lista.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception) { StatusTexto.Text = "Status indisponível"; }   // sem API no ar: só avisa no status
        }

        /// <summary>
        /// Sets the status dot, text, player count and record from one status object; a null object
        /// counts as down with state unknown.
        /// </summary>
        private void MostrarStatus(ApiStatus st)
        {
            // pt-BR grouping: 12345 is shown as 12.345.
            var pt = new System.Globalization.CultureInfo("pt-BR");
            // Looked up by name and null-checked, so the label and record lines are simply skipped
            // if they are absent.
            var rotulo = FindName("OnlineRotulo") as System.Windows.Controls.TextBlock;
            var extra = FindName("OnlineExtra") as System.Windows.Controls.TextBlock;

            // Admin escolheu ocultar o online atual: mostra os ativos das últimas 24 h.
            bool mostrarAtivos = rotulo != null && st != null && st.MostrarOnline == false && st.Ativos24h != null;

            if (st != null && st.Up)
            {
                Pulso.Fill = new SolidColorBrush(Color.FromRgb(61, 220, 151));   // --ok
                StatusTexto.Text = "Servidor online";
                if (mostrarAtivos)
                {
                    Online.Text = st.Ativos24h.Value.ToString("N0", pt);
                    if (rotulo != null) rotulo.Text = " jogadores nas últimas 24 h";
                }
                else
                {
                    Online.Text = (st.Online ?? 0).ToString("N0", pt);
                    if (rotulo != null) rotulo.Text = " jogadores online";
                }
            }
            else
            {
                Pulso.Fill = new SolidColorBrush(Color.FromRgb(255, 93, 108));   // --bad
                // Known tells a confirmed offline server apart from one whose state the API could
                // not determine.
                StatusTexto.Text = (st != null && st.Known) ? "Servidor offline" : "Status indisponível";
                if (mostrarAtivos)
                {
                    Online.Text = st.Ativos24h.Value.ToString("N0", pt);
                    if (rotulo != null) rotulo.Text = " jogadores nas últimas 24 h";
                }
            }
            // Recorde (oculto até o primeiro dado real).
            if (extra != null)
            {
                // Shown only for a positive record; the date is added in parentheses when present.
                if (st != null && st.Recorde != null && st.Recorde.Value > 0)
                {
                    extra.Text = "Recorde: " + st.Recorde.Value.ToString("N0", pt) + " online"
                               + (string.IsNullOrEmpty(st.RecordeData) ? "" : " (" + st.RecordeData + ")");
                    extra.Visibility = Visibility.Visible;
                }
                else extra.Visibility = Visibility.Collapsed;
            }
        }

        // Abre o site (navegador padrão) no caminho escolhido. "/" = início; "/cadastro", "/wiki". Fora da lógica do jogo.
        private static void Abrir(string caminho)
        {
            // UseShellExecute hands the address to the default browser; every link is a path on
            // the same site.
            Process.Start(new ProcessStartInfo("https://game-portal.example" + caminho) { UseShellExecute = true });
        }
        private void AbrirSite(object s, RoutedEventArgs e) { Abrir("/"); }
        private void AbrirCadastro(object s, RoutedEventArgs e) { Abrir("/cadastro"); }
        private void AbrirWiki(object s, RoutedEventArgs e) { Abrir("/wiki"); }

        // ---- redes sociais ----
        private void AbrirDiscord(object s, RoutedEventArgs e) { Abrir("/discord"); }
        private void AbrirYoutube(object s, RoutedEventArgs e) { Abrir("/youtube"); }
        private void AbrirWhatsapp(object s, RoutedEventArgs e) { Abrir("/whatsapp"); }

        // Card de notícia: abre /noticias/{id} (Tag = id, ligado no XAML).
        private void AbrirNoticia(object s, RoutedEventArgs e)
        {
            // The bound Tag carries the news id; a non-int or non-positive tag opens nothing.
            if ((s as FrameworkElement)?.Tag is int id && id > 0) Abrir("/noticias/" + id);
        }

        // ----------------------------------------------------------------
        // CONFIG.CFG — resolução, modo de janela, cor
        // ----------------------------------------------------------------
        private sealed class Resolucao
        {
            public int W, H;
            /// <summary>
            /// The ListBox shows this text for each entry.
            /// </summary>
            public override string ToString() { return string.Format("{0} × {1}", W, H); }
        }
        /// <summary>
        /// Loaded again each time the panel opens and reused by SalvarConfigClick; null when the
        /// file is missing, in which case Save stays disabled.
        /// </summary>
        private GameConfig _cfg;

        private void AbrirConfig(object s, RoutedEventArgs e)
        {
            ConfigAviso.Visibility = Visibility.Collapsed;
            _cfg = GameConfig.Load(_updater.Root);
            if (_cfg == null)
            {
                ConfigAviso.Text = "O arquivo de configuração do jogo ainda não existe. "
                                 + "Espere a atualização terminar.";
                ConfigAviso.Visibility = Visibility.Visible;
                ListaResolucoes.ItemsSource = null;
                SalvarConfig.IsEnabled = false;
                PainelConfig.Visibility = Visibility.Visible;
                return;
            }
            SalvarConfig.IsEnabled = true;

            // Missing keys fall back to 1024 × 768.
            int w = _cfg.GetInt("WIDTH", 1024);
            int h = _cfg.GetInt("HEIGHT", 768);
            // Item1 is taken as the width and Item2 as the height.
            var lista = Display.Resolutions().Select(r => new Resolucao { W = r.Item1, H = r.Item2 }).ToList();

            // Mostra a resolução atual, mesmo que o monitor não a ofereça; só acrescenta acima da lista.
            var atual = lista.FirstOrDefault(r => r.W == w && r.H == h);
            if (atual == null) { atual = new Resolucao { W = w, H = h }; lista.Insert(0, atual); }

            ListaResolucoes.ItemsSource = lista;
            ListaResolucoes.SelectedItem = atual;
            ListaResolucoes.ScrollIntoView(atual);

            // Missing keys mean windowed and 32-bit.
            ModoJanela.IsChecked = _cfg.GetInt("WINDOWED", 1) == 1;
            Cores32.IsChecked = _cfg.GetInt("BPP", 32) == 32;
            // Any BPP other than 32 shows as 16 bits.
            Cores16.IsChecked = !Cores32.IsChecked;
            PainelConfig.Visibility = Visibility.Visible;
        }

        private void SalvarConfigClick(object s, RoutedEventArgs e)
        {
            var sel = ListaResolucoes.SelectedItem as Resolucao;
            // With nothing selected, nothing is written and the panel stays open.
            if (sel == null) return;
            try
            {
                // All four values are set first and then written by one Save; if writing fails,
                // the panel stays open with the warning.
                _cfg.Set("WIDTH", sel.W);
                _cfg.Set("HEIGHT", sel.H);
                _cfg.Set("BPP", Cores32.IsChecked == true ? 32 : 16);
                _cfg.Set("WINDOWED", ModoJanela.IsChecked == true ? 1 : 0);
                _cfg.Save();
                Log.Write(string.Format("configuração: {0}x{1}, {2} bits, janela={3}",
                                        sel.W, sel.H, Cores32.IsChecked == true ? 32 : 16,
                                        ModoJanela.IsChecked));
                PainelConfig.Visibility = Visibility.Collapsed;

                // Confirma a troca na linha de fase quando a atualização já terminou.
                if (_pronto) Fase.Text = string.Format("Configurações salvas: {0} × {1}{2}.",
                                                       sel.W, sel.H, ModoJanela.IsChecked == true ? ", em janela" : ", tela cheia");
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                ConfigAviso.Text = "Não consegui salvar: " + ex.Message + " (o jogo está aberto?)";
                ConfigAviso.Visibility = Visibility.Visible;
            }
        }
        private void FecharConfig(object s, RoutedEventArgs e) { PainelConfig.Visibility = Visibility.Collapsed; }
        // Clique no fundo escuro fecha; clique dentro do cartão não chega aqui (o Border marca o evento como tratado).
        private void FundoConfigClick(object s, MouseButtonEventArgs e) { PainelConfig.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// Marks the press as handled so it doesn't bubble up to the backdrop and close the panel.
        /// </summary>
        private void CartaoConfigClick(object s, MouseButtonEventArgs e) { e.Handled = true; }

        /// <summary>
        /// DragMove is called only while the button is held, since it throws otherwise.
        /// </summary>
        private void Arrastar(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void Minimizar(object s, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Fechar(object s, RoutedEventArgs e) { Close(); }

    }
}
