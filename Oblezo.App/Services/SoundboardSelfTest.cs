using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Oblezo.App.ViewModels;
using Oblezo.Audio;
using Oblezo.Core.Models;
using Oblezo.Input;
using Oblezo.App.Views;
using System.Threading.Tasks;

namespace Oblezo.App.Services
{
    /// <summary>
    /// Vérifie le soundboard de bout en bout : import de sons complets,
    /// lecture, arrêt total, sons déplacés ou abîmés, volumes et raccourcis.
    /// Renvoie le nombre d'échecs.
    /// </summary>
    internal static class SoundboardSelfTest
    {
        private const int BuiltInVoiceCount = 24;
        private const int FingerprintSeconds = 4;

        public static async Task<int> RunAsync(MainViewModel vm, MainWindow window,
            string folder, string resultFile,
            System.Func<AppSettings> repositorySettings, System.Action<AppSettings> saveSettings)
        {
            var log = new List<string>();
            var failures = 0;
            // Each call adds one line to the log and counts a failure only when ok is false, so
            // the return value equals the number of failed checks plus any caught exception and
            // the binding check.
            void Check(string what, bool ok, string detail = "")
            {
                if (!ok) failures++;
                log.Add((ok ? "OK    " : "ÉCHEC ") + " " + what + (detail.Length > 0 ? " — " + detail : ""));
            }

            // The names come from the filtered and sorted view, not from vm.Clips, so board order,
            // search and sort are what the board checks see.
            string Names() => string.Join(",", vm.ClipsView.Cast<SoundClipViewModel>().Select(x => x.Name));

            // Un binding cassé n'affiche pas d'exception : il laisse le texte par
            // défaut du contrôle (« A », « TextBox »…) et WPF écrit la cause dans
            // la trace de liaison de sortie (PresentationTraceSources.DataBindingSource).
            // On la capte ici pour ne plus tester l'application à l'aveugle.
            var bindings = new BindingErrors();
            // Refresh comes before adding the listener so that the raised level below applies to
            // this listener. Errors are collected from here until the binding check at the end.
            PresentationTraceSources.Refresh();
            var bindingLevel = PresentationTraceSources.DataBindingSource.Switch.Level;
            PresentationTraceSources.DataBindingSource.Listeners.Add(bindings);
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;

            // Les boîtes de confirmation (« Supprimer ? », similaires repéré…) ne
            // s'affichent pas dans ce test : elles bloqueraient jusqu'à ce qu'on
            // clique. Valeur par défaut « Oui », et cela couvre aussi les
            // suppressions dans le Studio. Les tests qui vérifient la valeur « Non »
            // la changent puis remettent « Oui ».
            InfoDialogWindow.TestAnswer = true;

            // Any exception stops the remaining steps and counts as a single failure. The binding
            // check and the result file are still written after the catch.
            try
            {
                // ---- Le compte est facultatif ---------------------------------
                Check("compte facultatif : tout est ouvert, avec ou sans compte",
                    LicenseManager.Current.IsPremium, "");

                // Captures de l'écran d'accueil et de la fenêtre de compte.
                await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                // Layout is forced after the idle dispatch so that ActualWidth and ActualHeight
                // are set when SavePicture measures the element.
                window.UpdateLayout();
                SavePicture((System.Windows.FrameworkElement)window.Content,
                    Path.Combine(Path.GetDirectoryName(Path.GetFullPath(resultFile))!, "ecran-accueil.png"));
                var accountWindow = new PremiumWindow { ShowActivated = false };
                accountWindow.Show();
                await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                SavePicture((System.Windows.FrameworkElement)accountWindow.Content,
                    Path.Combine(Path.GetDirectoryName(Path.GetFullPath(resultFile))!, "fenetre-compte.png"));
                accountWindow.Close();

                // ---- Import --------------------------------------------------
                string[] four = Enumerable.Range(1, 4).Select(i => MakeTone(Path.Combine(folder, $"son{i}.wav"), 200 * i)).ToArray();
                await vm.ImportFilesAsync(four);
                // Flush lets any import work queued on the dispatcher finish before the clips are
                // counted.
                await Flush();

                Check("import de 4 sons", vm.Clips.Count == 4, $"{vm.Clips.Count} son(s)");
                var a = vm.Clips[0];
                var b = vm.Clips[1];
                var c = vm.Clips[2];
                var d = vm.Clips[3];

                // ---- Lecture et arrêt total ----------------------------------
                vm.TogglePlayCommand.Execute(a);
                vm.TogglePlayCommand.Execute(b);
                // The second sound played becomes NowPlayingClip, while the first keeps playing
                // alongside it.
                Check("deux sons en lecture", a.IsPlaying && b.IsPlaying && ReferenceEquals(vm.NowPlayingClip, b), "");

                vm.StopAllCommand.Execute(null);
                await Flush();
                Check("« Tout arrêter » coupe tout", !a.IsPlaying && !b.IsPlaying && vm.NowPlayingClip is null, "");

                // ---- Son déplacé : erreur sur la carte, pas de redémarrage ---
                File.Delete(c.Model.FilePath);
                // Deleting the file of c makes play fail with "Fichier introuvable". The card has
                // to show the error instead of playing.
                vm.TogglePlayCommand.Execute(c);
                Check("fichier disparu → signalé sur la carte",
                    c.ErrorText == "Fichier introuvable" && !c.IsPlaying, c.ErrorText);

                // ---- Son abîmé : message clair -------------------------------
                File.WriteAllText(d.Model.FilePath, "ceci n'est pas un fichier audio");
                // d now holds plain text, so it still exists but cannot be decoded. That must be
                // reported as "Fichier illisible", not as missing.
                vm.TogglePlayCommand.Execute(d);
                Check("fichier abîmé → signalé sur la carte",
                    d.ErrorText == "Fichier illisible" && !d.IsPlaying, d.ErrorText);

                // Un son sans problème doit toujours jouer après une panne.
                vm.TogglePlayCommand.Execute(a);
                Check("les autres sons jouent toujours", a.IsPlaying && a.ErrorText.Length == 0, "");
                vm.StopAllCommand.Execute(null);

                // ---- Réglages par son : qui entend le son --------------------
                // Le réglage est enregistré dans le son.
                b.Route = SoundRoute.OnlyMe;
                Check("réglage « qui entend ce son » enregistré dans le son",
                    b.Model.Route == SoundRoute.OnlyMe, "");
                // The route is set back to Everyone so that later broadcast checks on b are not
                // limited to the monitor.
                b.Route = SoundRoute.Everyone;

                // ---- Trois volumes indépendants ------------------------------
                // Monitorage, micro passthrough (« Ma voix ») et diffusion (cible)
                // se règlent séparément : un son baissé dans l'un ne touche pas les
                // autres. Les trois sont des pourcentages, enregistrés par réglage.
                vm.MonitorVolumePercent = 40;
                vm.BroadcastVolumePercent = 90;
                vm.VoiceVolumePercent = 150;
                // The settings are read back only after this pause, so any delayed save has time
                // to finish. A shorter pause could read values from before the save.
                await Task.Delay(600);
                var savedVolumes = repositorySettings();
                Check("volumes séparés enregistrés",
                    Math.Abs(savedVolumes.MonitorVolume - 0.40) < 0.001
                        && Math.Abs(savedVolumes.BroadcastVolume - 0.90) < 0.001
                        && Math.Abs(savedVolumes.MicPassthroughVolume - 1.50) < 0.001,
                    $"{savedVolumes.MonitorVolume} / {savedVolumes.BroadcastVolume} / {savedVolumes.MicPassthroughVolume}");

                // ---- Touche du jeu : tenue pendant la diffusion, relâchée au silence
                // Les appuis et relâchers envoyés sont relevés ici.
                var keys = new List<string>();
                // TestSink records each key press and release instead of sending real keys, so the
                // sequence can be compared as text.
                vm.PushToTalk.TestSink = down => keys.Add(down ? "appui" : "relâche");
                // La touche n'est tenue qu'en diffusion : on force l'état de
                // diffusion pour le test.
                bool broadcasting = false;
                // The lambda captures the local variable. Changing broadcasting later changes what
                // the view model sees, without setting the override again.
                vm.BroadcastingOverride = () => broadcasting;

                // Sans touche du jeu choisie, un son joué ne presse rien.
                vm.TogglePlayCommand.Execute(a);
                Check("sans touche choisie, rien n'est pressé", keys.Count == 0, "");
                vm.StopAllCommand.Execute(null);

                // The virtual key and scan code are given together with the display text, which
                // the "Jeu" profile check expects to read back as "V".
                vm.PushToTalkKey = new HotkeyBinding { VirtualKeyCode = 0x56, ScanCode = 0x2F, DisplayText = "V" };

                // En diffusion et touche choisie : un seul appui, tenu pendant
                // toute la phrase.
                broadcasting = true;
                // Two sounds start while broadcasting, but the key must be pressed only once. The
                // expected log is a single "appui".
                vm.TogglePlayCommand.Execute(a);
                vm.TogglePlayCommand.Execute(b);
                Check("touche du jeu tenue pendant la diffusion (une seule fois)",
                    string.Join(",", keys) == "appui" && vm.PushToTalk.IsHolding, string.Join(",", keys));
                // Arrêter un des deux sons ne relâche pas la touche.
                vm.TogglePlayCommand.Execute(a);
                Check("toujours tenue tant qu'un son reste diffusé", string.Join(",", keys) == "appui", "");

                // Relâchée au silence seulement, après un court délai.
                broadcasting = false;
                vm.StopAllCommand.Execute(null);
                // Straight after Stop all, the key is still held. The release comes after a delay.
                Check("pas relâchée d'un coup sec (fin du son)", vm.PushToTalk.IsHolding, "");
                // 450 ms is long enough for the release delay to pass. If that delay becomes
                // longer, this wait has to grow with it.
                await Task.Delay(450);
                Check("touche relâchée après le dernier son",
                    string.Join(",", keys) == "appui,relâche" && !vm.PushToTalk.IsHolding, string.Join(",", keys));

                // Retrait de la touche du jeu.
                vm.RemovePushToTalkKeyCommand.Execute(null);
                Check("touche du jeu retirée", !vm.HasPushToTalkKey
                    && vm.PushToTalkText == "Aucune (le jeu détecte ma voix tout seul)", "");
                // Clearing the override gives broadcast state back to the real audio path for the
                // rest of the run.
                vm.BroadcastingOverride = null;

                // ---- Couleur du thème : aperçu sans compte, choix avec ------
                ThemeService.Apply("#FF8800", false);
                Check("sans connexion, le violet d'origine reste",
                    ThemeService.Current == "#8B5CF6", "");

                // Lower case without "#" is accepted and normalised to "#FF8800" = RGB(255,136,0).
                ThemeService.Apply("ff8800", true);
                Check("connecté, la couleur choisie s'applique",
                    ThemeService.Current == "#FF8800" &&
                    ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color
                        == System.Windows.Media.Color.FromRgb(255, 136, 0), "");

                ThemeService.Apply("pas une couleur", true);
                Check("couleur invalide → violet d'origine",
                    ThemeService.Current == "#8B5CF6", "");
                // The run ends on a valid colour so that later screenshots use a known accent.
                ThemeService.Apply("#10B981", true);

                // ---- Baisse automatique -------------------------------------
                // Un signal carré à 0.5 : sans voix, le son passe tel quel ; avec
                // la voix, il est ramené à 40 % (0.2) ; il remonte dès que je me
                // tais. On mesure le signal produit, pas le code.
                var format = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
                // A square wave at Frequency 0 holds a constant ±0.5, so the peak equals the gain.
                // Expected values: 0.5 when silent, 0.5 × 0.4 = 0.2 when ducked.
                var sound = new SignalGenerator(44100, 2) { Gain = 0.5, Frequency = 0, Type = SignalGeneratorType.Square };
                float talk = 0;
                var ducker = new DuckingSampleProvider(sound) { Enabled = true, DuckedGain = 0.4f, TalkLevel = () => talk };
                // 44100 floats is half a second of stereo. Only the last 200 samples are read,
                // once the gain ramp has settled inside the block.
                var block = new float[44100];

                // La crête des 200 derniers échantillons d'un bloc.
                Func<float> peak = () =>
                {
                    ducker.Read(block, 0, block.Length);
                    float m = 0;
                    for (int i = block.Length - 200; i < block.Length; i++) m = Math.Max(m, Math.Abs(block[i]));
                    return m;
                };
                float whenSilent = peak();                 // le son seul : ~0.5
                talk = 0.3f;                               // je parle
                float whileTalking = peak();
                // Three more blocks (1.5 s) let the gain return to full before the after-talk peak
                // is taken.
                talk = 0; peak(); peak(); peak();          // j'ai fini : on laisse remonter
                float afterwards = peak();

                Check("sons baissés pendant que je parle, puis remontés",
                    Math.Abs(whenSilent - 0.5f) < 0.01f
                    && Math.Abs(whileTalking - 0.20f) < 0.02f
                    && Math.Abs(afterwards - 0.5f) < 0.02f,
                    $"{whenSilent:0.00} → {whileTalking:0.00} → {afterwards:0.00}");

                // Désactivée : les sons ne bougent pas quoi que je dise.
                ducker.Enabled = false;
                // With ducking off, a talk level is set and three blocks are read. The level must
                // stay at 0.5 no matter what is said.
                talk = 0.3f; peak(); peak(); peak();
                Check("baisse désactivée : les sons ne bougent pas",
                    Math.Abs(peak() - 0.5f) < 0.02f, "");

                // ---- Niveau micro et écoute de la diffusion ------------------
                // Le vumètre lit les derniers échantillons joués ; l'écoute copie
                // ce qui sort de la chaîne vers un périphérique de monitorage.
                var meter = new LevelMeterSampleProvider(new SignalGenerator(44100, 2)
                    { Gain = 0.25, Frequency = 440, Type = SignalGeneratorType.Sin });
                // A 0.25 sine has a peak of 0.25, which the meter must report after one block.
                meter.Read(block, 0, block.Length);
                var tap = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
                var split = new TapSampleProvider(meter) { Target = tap };
                // 4410 float samples copied into the tap give 4410 × 4 = 17640 buffered bytes.
                // DiscardOnBufferOverflow keeps an oversized write from throwing.
                split.Read(block, 0, 4410);                     // 4410 échantillons × 4 octets
                Check("niveau mesuré et copie pour l'écoute",
                    Math.Abs(meter.Level - 0.25f) < 0.01f && tap.BufferedBytes == 4410 * 4,
                    $"{meter.Level:0.00}");

                // ---- Profils de diffusion : « Jeu », « Vocal », « Stream » ---
                Check("trois profils, « Jeu » actif avec les réglages en place",
                    string.Join(",", vm.Profiles.Select(p => p.Name)) == "Jeu,Vocal,Stream"
                    && vm.ActiveProfile == "Jeu"
                    && vm.Profiles[0].IsActive
                    && Math.Abs(vm.MonitorVolumePercent - 40) < 0.01, "");

                // Réglages différents par profil, et chacun retrouve ses réglages
                vm.DuckingEnabled = false;
                // The key is set while "Jeu" is active, so it belongs to "Jeu". "Vocal" must come
                // up without it.
                vm.PushToTalkKey = new HotkeyBinding { VirtualKeyCode = 0x56, ScanCode = 0x2F, DisplayText = "V" };
                vm.SelectProfileCommand.Execute(vm.Profiles[1]);
                Check("profil « Vocal » appliqué",
                    vm.ActiveProfile == "Vocal"
                    && vm.Profiles[1].IsActive && !vm.Profiles[0].IsActive
                    && Math.Abs(vm.BroadcastVolumePercent - 70) < 0.01
                    && vm.DuckingEnabled && !vm.HasPushToTalkKey
                    && vm.DeviceSettings.MicPassthroughEnabled,
                    $"{vm.BroadcastVolumePercent} / baisse {vm.DuckingEnabled} / touche {vm.HasPushToTalkKey}");

                // On change un réglage de « Vocal »…
                vm.BroadcastVolumePercent = 55;
                // …sans rien régler, on passe au profil « Stream » (micro coupé) :
                vm.SelectProfileCommand.Execute(vm.Profiles[2]);
                Check("profil « Stream » : sans ma voix",
                    vm.ActiveProfile == "Stream"
                    && !vm.DeviceSettings.MicPassthroughEnabled
                    && !vm.DuckingEnabled, "");

                // Retour à « Vocal » : son réglage modifié est là
                vm.SelectProfileCommand.Execute(vm.Profiles[1]);
                Check("« Vocal » a retenu son réglage modifié",
                    Math.Abs(vm.BroadcastVolumePercent - 55) < 0.01, $"{vm.BroadcastVolumePercent}");

                // Retour à « Jeu » : ses réglages et sa touche reviennent
                vm.SelectProfileCommand.Execute(vm.Profiles[0]);
                // Returning to "Jeu" must bring back 40 / 90, the "V" key and ducking off, all set
                // before the first switch.
                Check("retour à « Jeu » : ses réglages et sa touche reviennent",
                    Math.Abs(vm.MonitorVolumePercent - 40) < 0.01
                    && Math.Abs(vm.BroadcastVolumePercent - 90) < 0.01
                    && vm.HasPushToTalkKey && vm.PushToTalkText == "V"
                    && !vm.DuckingEnabled, $"{vm.MonitorVolumePercent} / {vm.BroadcastVolumePercent} / {vm.PushToTalkText}");

                // Tout est enregistré avec le profil actif
                Check("profil actif enregistré",
                    repositorySettings().ActiveBroadcastProfile == "Jeu"
                    && repositorySettings().BroadcastProfiles.Count == 3, "");

                vm.RemovePushToTalkKeyCommand.Execute(null);

                // Écoute de la diffusion : branchée, sans erreur sans périphérique
                vm.ListenToBroadcast = true;
                // Turning listening on then off with no monitoring device must not throw, and must
                // leave the flag off.
                vm.ListenToBroadcast = false;
                Check("écoute de la diffusion : sans périphérique, rien ne casse",
                    vm.ListenToBroadcast == false, "");

                // ---- Talkie-walkie : le filtre enlève les graves, la voix passe
                // Un son à 100 Hz (grave) et un à 1200 Hz (voix) passent dans le
                // filtre : le grave tombe à moins d'un quart du son de voix, le
                // son de voix reste.
                var lowTone = new VoiceFilterSampleProvider(new SignalGenerator(44100, 1)
                    { Gain = 0.3, Frequency = 100 })
                    { Filter = VoiceFilter.Radio };
                var highTone = new VoiceFilterSampleProvider(new SignalGenerator(44100, 1)
                    { Gain = 0.3, Frequency = 1200 })
                    { Filter = VoiceFilter.Radio };
                // Measure skips the first 22050 samples, so filter start-up does not affect the
                // RMS.
                float walkieLow = Measure(lowTone, 22050);
                float walkieHigh = Measure(highTone, 22050);
                Check("talkie-walkie : les graves disparaissent, la voix passe",
                    walkieLow < walkieHigh * 0.25f && walkieHigh > 0.1f,
                    $"100 Hz {walkieLow:0.000} · 1200 Hz {walkieHigh:0.000}");

                // Sans filtre choisi, rien n'est touché
                var offBand = new VoiceFilterSampleProvider(new SignalGenerator(44100, 1)
                    { Gain = 0.3, Frequency = 100 });
                Check("sans appareil, la voix n'est pas touchée",
                    Math.Abs(Measure(offBand, 22050) - 0.3f / MathF.Sqrt(2)) < 0.01f, "");

                // ---- Nettoyage du micro : le bruit de fond disparaît ---------
                // Seuil 0.015 : un bruit de fond faible est coupé, pas la voix.
                var hiss = new SignalGenerator(44100, 1) { Gain = 0.004, Type = SignalGeneratorType.White };
                var gated = new NoiseGateSampleProvider(hiss) { Enabled = true, Threshold = 0.015f };
                var voice = new NoiseGateSampleProvider(new SignalGenerator(44100, 1)
                    { Gain = 0.3, Frequency = 300 }) { Enabled = true, Threshold = 0.015f };
                float hissIn = Measure(gated, 22050);
                float voiceIn = Measure(voice, 22050);
                Check("seuil : le bruit de fond est coupé, la voix passe",
                    hissIn < 0.0005f && voiceIn > 0.2f,
                    $"bruit {hissIn:0.0000} · voix {voiceIn:0.000}");

                // La chaîne complète (effets + nettoyage) fonctionne bout en bout
                var chain = new VoiceChain(new SignalGenerator(44100, 2)
                    { Gain = 0.3, Frequency = 440 });
                float plain = Measure(chain.Output, 22050);
                chain.Apply(new VoiceEffect
                    { Pitch = -40, Wobble = 30, Metal = 20, Space = 50, Filter = VoiceFilter.Telephone });
                float shifted = Measure(chain.Output, 22050);
                // Both cleanups are turned on at strength 60. Only a finite value is required
                // here, because cleanup may change the level a lot.
                chain.SetCleanup(true, true, 60);
                float cleaned = Measure(chain.Output, 22050);
                // The chain is disposed here because it is not in a using block.
                chain.Dispose();
                Check("chaîne de voix complète (effets + nettoyage) sans erreur",
                    plain > 0.15f && shifted > 0.01f && float.IsFinite(cleaned),
                    $"{plain:0.00} → {shifted:0.00} → {cleaned:0.00}");

                // ---- Atelier de voix : banque prête à l'emploi --------------
                var workshop = vm.Voice;
                // Voices[0] is assumed to be "Normale". The fingerprint loop below uses index 0 as
                // the reference voice.
                Check($"{BuiltInVoiceCount} voix de Oblezo, « Normale » active",
                    workshop.Voices.Count == BuiltInVoiceCount && workshop.ActiveVoiceName == "Normale"
                    && workshop.Voices[0].IsActive,
                    string.Join(", ", workshop.Voices.Select(v => v.Name)));

                // Un clic sur une voix charge ses réglages et l'allume
                var duck = workshop.Voices.First(v => v.Name == "Canard");
                workshop.SelectVoiceCommand.Execute(duck);
                Check("clic sur « Canard » : réglages repris, carte allumée",
                    workshop.Pitch == duck.Effect.Pitch && workshop.Wobble == duck.Effect.Wobble
                    && workshop.Timbre == duck.Effect.Timbre
                    && duck.IsActive && !workshop.Voices[0].IsActive
                    && workshop.ActiveVoiceName == "Canard", "");

                // …et le haut de l'atelier raconte la même chose
                Check("le haut de l'atelier raconte la voix choisie",
                    workshop.ActiveDescription == duck.Description
                    && ReferenceEquals(workshop.ActiveBrush, duck.Brush), "");

                // Réglée à la main : plus de carte allumée, la voix prend le nom
                // « Réglage personnalisé »
                workshop.Space = 30;
                Check("voix retouchée : « Réglage personnalisé », plus aucune carte allumée",
                    workshop.ActiveVoiceName == "Réglage personnalisé"
                    && workshop.Voices.All(v => !v.IsActive), "");

                // Enregistrée sous un nom, puis effacée
                workshop.Filter = VoiceFilter.Radio;
                // PromptDialogWindow.TestAnswer stands in for the name prompt, so the save command
                // runs without a dialog.
                PromptDialogWindow.TestAnswer = "Flic en patrouille";
                workshop.SaveVoiceCommand.Execute(null);
                var saved = workshop.Voices.LastOrDefault();
                Check("voix enregistrée sous un nom, et allumée",
                    saved is not null && saved.IsCustom && saved.Name == "Flic en patrouille"
                    && saved.IsActive && saved.Effect.Filter == VoiceFilter.Radio
                    && saved.Effect.Space == 30, "");
                await Task.Delay(500);
                Check("voix enregistrée gardée dans les réglages",
                    repositorySettings().CustomVoices.Any(v => v.Name == "Flic en patrouille" && v.Filter == VoiceFilter.Radio)
                    && repositorySettings().ActiveVoiceName == "Flic en patrouille", "");

                // Les noms de Oblezo sont refusés ; le même nom remplace
                PromptDialogWindow.TestAnswer = "Démon";
                // A built-in name must be refused. The count stays at 25 = 24 built-in + 1 custom,
                // with one "Démon".
                workshop.SaveVoiceCommand.Execute(null);
                Check("nom d'une voix de Oblezo refusé",
                    workshop.Voices.Count == 25 && workshop.Voices.Count(v => v.Name == "Démon") == 1, "");
                workshop.Pitch = -20;
                // The name differs only by case, yet it replaces the saved voice instead of adding
                // a second one.
                PromptDialogWindow.TestAnswer = "flic en patrouille";
                workshop.SaveVoiceCommand.Execute(null);
                Check("même nom : la voix est remplacée, pas dupliquée",
                    workshop.Voices.Count == 25
                    && workshop.Voices.Last().Effect.Pitch == -20, "");

                // L'onglet « Mes voix » montre la voix qu'on vient de créer, et
                // « Toutes » remet tout
                var mineChip = workshop.CategoryChips.First(c => c.Label == "Mes voix");
                workshop.SelectCategoryCommand.Execute(mineChip);
                Check("catégorie « Mes voix » : seulement les voix enregistrées",
                    workshop.VoicesView.Cast<VoiceWorkshopViewModel.VoiceCard>().All(v => v.IsCustom)
                    && !workshop.VoicesView.IsEmpty, "");
                workshop.SelectCategoryCommand.Execute(workshop.CategoryChips[0]);
                // "Toutes" is taken as CategoryChips[0] and must show all 25 voices again.
                Check("catégorie « Toutes » : tout revient",
                    workshop.VoicesView.Cast<object>().Count() == 25, "");

                // Un raccourci de voix déjà pris est reconnu
                var kept = repositorySettings();
                kept.VoiceHotkeys["Robot"] = new HotkeyBinding
                { Modifiers = AppModifierKeys.Alt, VirtualKeyCode = 0x52, DisplayText = "Alt + R" };
                saveSettings(kept);
                Check("raccourci d'une voix reconnu comme déjà pris",
                    workshop.VoiceUsing(new HotkeyBinding
                    { Modifiers = AppModifierKeys.Alt, VirtualKeyCode = 0x52 }, Guid.Empty)
                        == "la voix « Robot »", "");

                // Le raccourci d'une voix ne sert qu'en Premium :
                // sans Premium, il ne fait rien — aucune fenêtre en plein jeu.
                var savedVoice = workshop.ActiveVoiceName;
                var toRobot = workshop.Voices.First(v => v.Name == "Robot");
                // The outcome depends on the licence. Premium toggles Robot on and then back to
                // Normale; without Premium the voice must not change.
                workshop.PressHotkey(toRobot);
                if (LicenseManager.Current.IsPremium)
                {
                    bool robotOn = workshop.ActiveVoiceName == "Robot" && toRobot.IsActive;
                    workshop.PressHotkey(toRobot);
                    Check("raccourci d'une voix : l'applique, puis rend la voix normale",
                        robotOn && workshop.ActiveVoiceName == "Normale" && workshop.Voices[0].IsActive, "");
                }
                else
                {
                    Check("sans Premium, le raccourci d'une voix ne fait rien (aucune fenêtre en jeu)",
                        workshop.ActiveVoiceName == savedVoice, "");
                }
                workshop.Gate = true;
                workshop.GateSensitivity = 80;
                workshop.Denoise = true;
                await Task.Delay(500);
                Check("nettoyage du micro enregistré",
                    repositorySettings().VoiceGate && repositorySettings().VoiceDenoise
                    && repositorySettings().VoiceGateSensitivity == 80, "");

                // The custom voice is selected first, then deleted. Deleting the active voice
                // leaves the name "Réglage personnalisé" and the count back at 24.
                workshop.SelectVoiceCommand.Execute(workshop.Voices.Last());
                workshop.DeleteVoiceCommand.Execute(workshop.Voices.Last());
                Check("voix enregistrée supprimée",
                    workshop.Voices.Count == BuiltInVoiceCount && workshop.ActiveVoiceName == "Réglage personnalisé", "");

                // ---- Chaque voix jugée à son empreinte -----------------------
                // Une voix n'est pas un barème de décibels : on la juge à son
                // empreinte (niveau, diction, composantes audibles).
                // « Normale » doit sonner à l'identique ; toutes les autres
                // restent au niveau de la voix, sans saturer, loin de la voix
                // normale.
                workshop.SelectVoiceCommand.Execute(workshop.Voices[0]);
                var heard = workshop.Voices
                    .Select(v => (v.Name, Print: VoiceFingerprint(v.Effect))).ToList();
                var normal = heard[0].Print;
                Check("voix « Normale » : le son ressort intact et sans retard",
                    NormalPassesUntouched(), "");
                var soundCardCheck = workshop.Voices.Where(v => !PlaysLikeSoundCard(v.Effect)).ToList();
                Check("chaque voix se lit comme la carte son la lit (« Écouter », « Ma voix »)",
                    soundCardCheck.Count == 0, string.Join(", ", soundCardCheck.Select(v => v.Name)));

                foreach (var (name, print) in heard.Skip(1))
                {
                    // The level is compared in dB against Normale. For example, an RMS ratio of 2
                    // gives +6.0 dB, still inside the ±7 dB window.
                    double db = 20 * Math.Log10(print.Rms / normal.Rms);
                    // A peak up to 1.0001 allows float rounding at full scale. A distance above
                    // 2.5 keeps each voice audibly away from Normale.
                    Check($"« {name} » : aussi fort que ta voix, pas de saturation, loin de la voix normale",
                        Math.Abs(db) < 7 && print.Peak <= 1.0001 && FingerprintDistance(print, normal) > 2.5,
                        $"niveau {db:+0.0;-0.0} dB, crête {print.Peak:0.00}, écart {FingerprintDistance(print, normal):0.0}");
                }

                // Deux voix ne se ressemblent jamais
                var pairs = heard.SelectMany((first, i) => heard.Skip(i + 1)
                    .Select(second => (First: first.Name, Second: second.Name, d: FingerprintDistance(first.Print, second.Print)))).ToList();
                var closest = pairs.OrderBy(p => p.d).Take(5).ToList();
                // closest[0] is the nearest pair overall. This requires at least two voices,
                // otherwise the index throws into the catch.
                Check("deux voix ne se ressemblent jamais", closest[0].d > 1.5,
                    string.Join(" · ", closest.Select(p => $"{p.First}/{p.Second} {p.d:0.0}")));

                // ---- Le temps réel tient -------------------------------------
                var speed = new Stopwatch();
                speed.Start();
                // Every effect is on at once here, as the heaviest case. Four seconds of voice
                // must be processed in under 1.2 s.
                VoiceFingerprint(new VoiceEffect
                {
                    Pitch = -70, Timbre = -25, Sub = 75, Drive = 40, Robot = 50,
                    Whisper = 40, Metal = 30, Vibrato = 30, Choir = 40, Echo = 40, Space = 40
                });
                speed.Stop();
                Check("tous les effets ensemble : largement dans les temps du direct",
                    speed.Elapsed.TotalSeconds < 1.2, $"{FingerprintSeconds} s de voix en {speed.Elapsed.TotalSeconds:0.00} s");

                // ---- Console de voix : égaliseur, compresseur, styles -------
                // L'égaliseur : +12 dB au centre, rien aux autres fréquences.
                var bell = new EqBandSettings { Kind = EqBandKind.Bell, Hz = 1000, GainDb = 12, Q = 1.0 };
                // EqFrequencyResponse compares the RMS with the input RMS 0.1 / √2, so 0 dB means
                // no change and +12 means four times the amplitude.
                double bellAtPeak = EqFrequencyResponse(1000, t => Equalize(t, bell));
                double bellAtLow = EqFrequencyResponse(100, t => Equalize(t, bell));
                Check("égaliseur : +12 dB à 1 kHz, rien à 100 Hz",
                    Math.Abs(bellAtPeak - 12) < 0.5 && Math.Abs(bellAtLow) < 0.5,
                    $"{bellAtPeak:0.0} dB · {bellAtLow:0.0} dB");
                // EqResponse is the curve drawn on screen. It must agree with the measured filter
                // within 0.5 dB at both test frequencies.
                Check("le graphe dit ce que l'égaliseur fait",
                    Math.Abs(EqResponse.GainDb(new[] { bell }, 1000, 44100) - bellAtPeak) < 0.5
                    && Math.Abs(EqResponse.GainDb(new[] { bell }, 100, 44100) - bellAtLow) < 0.5, "");

                // Le coupe-bas enlève les graves, pas la voix.
                var cut = new EqBandSettings { Kind = EqBandKind.HighPass, Hz = 200, Q = 0.71 };
                // 50 Hz is two octaves below the 200 Hz cut and must fall below −40 dB. 2000 Hz
                // must pass within 0.5 dB.
                double lowCut = EqFrequencyResponse(50, t => Equalize(t, cut));
                double throughCut = EqFrequencyResponse(2000, t => Equalize(t, cut));
                Check("coupe-bas : les graves disparaissent, la voix passe",
                    lowCut < -40 && Math.Abs(throughCut) < 0.5, $"{lowCut:0.0} dB · {throughCut:0.0} dB");

                // Les graves relèvent ce qui est en dessous, pas ce qui est au-dessus.
                var shelf = new EqBandSettings { Kind = EqBandKind.LowShelf, Hz = 200, GainDb = 6, Q = 0.71 };
                double below = EqFrequencyResponse(40, t => Equalize(t, shelf));
                double above = EqFrequencyResponse(5000, t => Equalize(t, shelf));
                Check("graves : +6 dB dans le bas, rien dans le haut",
                    Math.Abs(below - 6) < 0.5 && Math.Abs(above) < 0.5,
                    $"{below:0.0} dB · {above:0.0} dB");

                // Les aigus : abaissés, ils rendent la voix plus douce.
                var highBand = new EqBandSettings { Kind = EqBandKind.HighShelf, Hz = 4000, GainDb = -6, Q = 0.71 };
                double veryHigh = EqFrequencyResponse(15000, t => Equalize(t, highBand));
                double low = EqFrequencyResponse(200, t => Equalize(t, highBand));
                Check("aigus : -6 dB dans le haut, rien dans le bas",
                    Math.Abs(veryHigh + 6) < 0.5 && Math.Abs(low) < 0.5,
                    $"{veryHigh:0.0} dB · {low:0.0} dB");

                // Le compresseur : -6 dB avec le seuil à -24 dB, 4:1, puis le
                // niveau automatique remonte le volume.
                double compressed = ConsoleLevel(new CompressorSettings
                    { ThresholdDb = -24, Ratio = 4, AttackMs = 1, ReleaseMs = 50, AutoGain = false, Limiter = false });
                Check("compresseur : -6 dB avec un seuil à -24 et 4:1 donne -19,5 dB",
                    Math.Abs(compressed - -19.5) < 1.0, $"{compressed:0.0} dB");
                // Auto gain has to give back more than 5 dB of the roughly 13.5 dB removed.
                double withAutoGain = ConsoleLevel(new CompressorSettings
                    { ThresholdDb = -24, Ratio = 4, AttackMs = 1, ReleaseMs = 50, AutoGain = true, Limiter = false });
                Check("niveau auto : le volume remonte après la compression",
                    withAutoGain > compressed + 5, $"{withAutoGain:0.0} dB");

                // Le plafond : la voix ne dépasse jamais le niveau réglé.
                double limited = ConsoleLevel(new CompressorSettings
                    { ThresholdDb = 0, Ratio = 1, AutoGain = false, MakeupDb = 20, Limiter = true, LimiterDb = -3 });
                Check("limiteur : la voix ne dépasse jamais le plafond",
                    limited < -2.5, $"{limited:0.0} dB");

                // Éteint, la console ne touche pas à la voix.
                double bypassed = ConsoleLevel(new CompressorSettings { Enabled = false, ThresholdDb = -40, Ratio = 20 });
                Check("compresseur éteint : rien ne change",
                    Math.Abs(bypassed - (-6.02)) < 0.1, $"{bypassed:0.0} dB");

                // L'aiguille du compresseur lit bien ce qu'il retire.
                var meterComp = new CompressorSampleProvider(new SignalGenerator(44100, 2)
                    { Gain = 0.5, Frequency = 500, Type = SignalGeneratorType.Sin });
                meterComp.Set(new CompressorSettings
                    { ThresholdDb = -24, Ratio = 4, AttackMs = 1, AutoGain = false, Limiter = false });
                Measure(meterComp, 22050);
                Check("l'aiguille lit bien la compression",
                    Math.Abs(meterComp.GainReductionDb - 13.5) < 2, $"{meterComp.GainReductionDb:0.0} dB");

                // Le spectre : un son pur montre sa fréquence, au bon niveau.
                var spectrum = new SpectrumTapSampleProvider(new SignalGenerator(44100, 2)
                    { Gain = 0.5, Frequency = 1000, Type = SignalGeneratorType.Sin });
                Measure(spectrum, 22050);
                var bins = new float[1024];
                spectrum.ReadSpectrum(bins);
                int peakBin = Array.IndexOf(bins, bins.Max());
                // A bin is 44100 / 2048 ≈ 21.5 Hz wide, so 1000 Hz lands near bin 46. The 30 Hz
                // tolerance covers about one bin on each side.
                double frequency = peakBin * 44100.0 / SpectrumTapSampleProvider.FftSize;
                // Un son pur à 0,5 (−6 dBFS).
                Check("le spectre montre la bonne fréquence, au bon niveau",
                    Math.Abs(frequency - 1000) < 30 && Math.Abs(bins[peakBin] - (-6)) < 2,
                    $"{frequency:0} Hz, {bins[peakBin]:0.0} dB");

                // Style : ses réglages s'appliquent et il s'allume ; tout réglage
                // à la main l'éteint.
                var console = vm.Console;
                Check("Console : éteinte au départ", !console.IsEnabled && !console.EffectiveSettings.Enabled, "");
                var radio = console.PresetChips.First(c => c.Label == "Radio FM");
                console.ApplyPresetCommand.Execute(radio);
                Check("style « Radio FM » : allume la Console et règle tout",
                    console.IsEnabled && console.ActivePreset == "Radio FM" && radio.IsSelected
                    && console.Ratio == 5 && console.Bands[0].Enabled && console.Bands[1].GainDb == 3, "");
                Check(LicenseManager.Current.IsPremium
                        ? "Console : la voix la reçoit, avec le Premium"
                        : "Console : sans Premium, rien n'atteint la voix",
                    console.EffectiveSettings.Enabled == LicenseManager.Current.IsPremium, "");
                var eqBefore = console.EqRevision;
                // A manual band change must bump EqRevision, so the graph redraws, and must clear
                // the active preset.
                console.Bands[3].GainDb = 5;
                Check("retouche : le graphe se redessine, plus de style allumé",
                    console.EqRevision > eqBefore && console.ActivePreset == "" && !radio.IsSelected, "");
                // This waits for the delayed save before checking that Console, band 3 and ratio 5
                // from "Radio FM" were stored.
                await Task.Delay(500);
                Check("Console gardée dans les réglages",
                    repositorySettings().VoiceConsole.Enabled
                    && repositorySettings().VoiceConsole.Bands[3].GainDb == 5
                    && repositorySettings().VoiceConsole.Compressor.Ratio == 5, "");

                // Captures des deux ateliers : la banque de voix, et la Console
                // avec des niveaux et un spectre d'exemple — le dossier de
                // résultat reçoit les fichiers.
                await SaveWorkshopPictures(vm, window,
                    Path.GetDirectoryName(Path.GetFullPath(resultFile))!);

                // Retour à l'état neutre pour le reste du test
                console.ApplyPresetCommand.Execute(console.PresetChips.First(c => c.Label == "Neutre"));
                console.Bands[3].GainDb = 0;
                console.ResetEqCommand.Execute(null);
                console.IsEnabled = false;

                // ---- Chaque onglet se construit sans erreur ------------------
                vm.CurrentView = AppView.Soundboard;
                await Flush();
                Check("les deux ateliers s'affichent sans erreur", true, "");

                // ---- Raccourci par son ---------------------------------------
                var combo = new HotkeyBinding
                    { Modifiers = AppModifierKeys.Control, VirtualKeyCode = 0x41, DisplayText = "Ctrl + A" };
                Check("comparaison de raccourcis", HotkeyManager.SameCombo(combo,
                    new HotkeyBinding { Modifiers = AppModifierKeys.Control, VirtualKeyCode = 0x41 })
                    && !HotkeyManager.SameCombo(combo, new HotkeyBinding { VirtualKeyCode = 0x41 })
                    && !HotkeyManager.SameCombo(combo, null), "");

                a.Model.Hotkey = combo;
                a.ShowSavedHotkey();
                Check("raccourci affiché", a.HasHotkey && a.HotkeyText == "Ctrl + A", "");
                vm.RemoveHotkeyCommand.Execute(a);
                Check("raccourci retiré", !a.HasHotkey && a.Model.Hotkey is null && a.HotkeyText == "Aucun raccourci", "");
                Check("raccourci « Tout arrêter » par défaut", vm.StopAllHotkey.DisplayText == "Ctrl + Num -", vm.StopAllHotkey.DisplayText);
                vm.SetSelection(new[] { a, b, c });
                Check("sélection de 3 sons", vm.IsMultiSelection && !vm.ShowSingleDetail && vm.SelectionTitle == "3 sons sélectionnés", "");

                // ---- Catégorie sur la sélection ------------------------------
                // Le texte est rogné avant d'être copié sur les sons (« Ambiance »).
                vm.BulkCategory = "  Ambiance ";
                vm.ApplyBulkCategoryCommand.Execute(null);
                Check("catégorie appliquée à la sélection", new[] { a, b, c }.All(cl => cl.Category == "Ambiance")
                    && d.Category != "Ambiance" && vm.Categories.Any(e => e.Key == "Ambiance" && e.Count == 3), "");

                // ---- Favoris sur la sélection ---------------------------------
                vm.SetBulkFavoriteCommand.Execute(true.ToString());
                Check("favoris ajoutés à la sélection", vm.FavoritesCount == 3, "");
                vm.SetBulkFavoriteCommand.Execute(false.ToString());
                Check("favoris retirés de la sélection", vm.FavoritesCount == 0, "");

                // ---- Créer un board (il devient onglet ET catégorie) ---------
                PromptDialogWindow.TestAnswer = "Mon board";
                vm.CreateBoardCommand.Execute(null);
                // The new board becomes the selected category. Its key is kept so it can be
                // checked after the rename.
                string boardKey = vm.SelectedCategory;
                Check("board créé et affiché dans son ordre",
                    vm.Boards.Count == 1 && vm.IsBoardSelected && vm.SelectedSort == SortOption.BoardOrder, "");

                // ---- Renommer le board ----------------------------------------
                PromptDialogWindow.TestAnswer = "Soirée RP";
                vm.RenameBoardCommand.Execute(vm.Boards[0]);
                Check("board renommé", vm.Boards.Count == 1 && vm.Boards[0].Name == "Soirée RP"
                    && vm.SelectedCategory == boardKey, vm.Boards[0].Name);

                // ---- Remplir, réordonner en glissant, retirer -----------------
                vm.GetBoardForKey(boardKey)!.SoundClipIds.AddRange(new[] { a.Id, b.Id, c.Id });
                // Tous les sons : tri par nom, pas de réorganisation.
                vm.SelectAllSoundsCommand.Execute(null);
                Check("hors d'un board, tri par nom", vm.SelectedSort == SortOption.NameAscending && !vm.CanReorder, "");

                vm.SelectBoardCommand.Execute(vm.Boards[0]);
                await Flush();
                Check("board affiché dans l'ordre d'ajout", Names() == $"{a.Name},{b.Name},{c.Name}" && vm.CanReorder, Names());

                // MoveInBoard(source, target) puts source at the target's place. Moving c onto a
                // gives c,a,b; moving c onto b gives a,b,c again.
                vm.MoveInBoard(c, a);                               // glisser le 3e en tête
                Check("glisser le 3e son en tête", Names() == $"{c.Name},{a.Name},{b.Name}", Names());
                vm.MoveInBoard(c, b);                               // et le remettre à la fin
                Check("glisser le 1er son à la fin", Names() == $"{a.Name},{b.Name},{c.Name}", Names());

                // Une recherche : l'ordre du board se fige.
                vm.SearchText = "son";
                // 350 ms covers the search delay before the filter applies. The same wait after
                // clearing gives back the unfiltered board.
                await Task.Delay(350);
                Check("pas de réorganisation pendant une recherche", !vm.CanReorder, "");
                vm.SearchText = string.Empty;
                await Task.Delay(350);

                vm.SetSelection(new[] { b });
                vm.RemoveSelectionFromBoardCommand.Execute(null);
                Check("son retiré du board", Names() == a.Name + "," + c.Name, Names());

                // ---- Suppression depuis la liste générale ---------------------
                // Refusée d'abord : rien ne disparaît, le son reste sur son board.
                InfoDialogWindow.TestAnswer = false;
                vm.DeleteClipCommand.Execute(a);
                Check("suppression refusée → le son reste", vm.Clips.Contains(a), "");
                InfoDialogWindow.TestAnswer = true;

                var keptFile = b.Model.FilePath;
                vm.SetSelection(new[] { a, c });
                vm.DeleteSelectionCommand.Execute(null);
                await Flush();
                Check("suppression de la sélection", vm.Clips.Count == 2 && !vm.Clips.Contains(a) && !vm.Clips.Contains(c), "");
                // a's path is read after deletion; only its file must be gone, while b's file
                // stays on disk.
                Check("fichier du son supprimé effacé, les autres gardés",
                    !File.Exists(a.Model.FilePath) && File.Exists(keptFile), "");
                Check("board nettoyé des sons supprimés",
                    vm.GetBoardForKey(boardKey)!.SoundClipIds.Count == 0 && vm.Boards[0].Count == 0, "");

                // ---- Bascule des vues n'efface pas la sélection --------------
                vm.SelectAllSoundsCommand.Execute(null);
                // Switching list and grid views and changing the selection checks that rebuilding
                // the views does not throw. Binding errors are counted at the end.
                vm.IsGridView = false;
                await Flush();
                vm.IsGridView = true;
                vm.SetSelection(new[] { b, d });
                await Flush();
                vm.SetSelection(new[] { b });
                vm.SelectedClip = b;
                await Flush();

                // ---- Construire tous les onglets et fenêtres -----------------
                vm.ShowVoiceCommand.Execute(null);
                await Flush();
                vm.ShowStudioCommand.Execute(null);
                await Flush();
                vm.ShowSoundboardCommand.Execute(null);
                await Flush();
                // Each window is shown without activation and closed after one idle pass, so it is
                // built and bound once without taking focus.
                foreach (System.Windows.Window dialog in new System.Windows.Window[]
                { new SettingsWindow { DataContext = vm }, new BroadcastWindow { DataContext = vm }, new RoadmapWindow() })
                {
                    dialog.ShowActivated = false;
                    dialog.Show();
                    await Flush();
                    dialog.Close();
                }
                BroadcastWindow.ShowTips(null);
                var premium = new PremiumWindow { ShowActivated = false };
                premium.Show();
                await Flush();
                premium.Close();
                var compte = LicenseManager.Current;
                Check("compte : bouton « Mon compte » si connecté, « Compte Cyrilio » sinon",
                    compte.AccountButtonText == (compte.IsSignedIn ? "Mon compte" : "Compte Cyrilio"), "");
                Check("vues et fenêtres construites", true, "");

                // ---- Tout effacer -------------------------------------------
                vm.ClearAllSoundsCommand.Execute(null);
                Check("bibliothèque vidée", vm.Clips.Count == 0 && vm.AllSoundsCount == 0, "");

                // ---- Studio : mixage de sons déjà dans la bibliothèque --------
                // Deux sons d'1 seconde : la piste 2 démarre à 2 s, il reste 1 s
                // de silence. On vérifie le plan du mixage et les durées.
                var studio = vm.Studio;
                // Each file is one second of 440 Hz at 0.2. DescribeSeconds counts it as one 'X'
                // block.
                studio.LoadExistingClip(MakeOneSecond(Path.Combine(folder, "voix.wav")), "voix");
                studio.LoadExistingClip(MakeOneSecond(Path.Combine(folder, "musique.wav")), "musique");
                // This waits up to 100 × 50 ms = 5 s for every track to finish loading, then moves
                // on either way.
                for (int i = 0; i < 100 && studio.Tracks.Any(t => t.IsLoading); i++) await Task.Delay(50);

                var t0 = studio.Tracks[0];
                var t1 = studio.Tracks[1];
                Check("Studio : deux pistes chargées", studio.Tracks.Count == 2
                    && Math.Abs(t0.DurationSeconds - 1) < 0.01, $"{t0.DurationSeconds:0.00} s");
                // Both tracks start at 0 and overlap, so one second of audio gives "X".
                Check("Studio : au départ, les pistes jouent ensemble", DescribeMix(studio, folder, "mix0") == "X", DescribeMix(studio, folder, "mix0"));

                // The text is parsed with a comma decimal separator and shown again with one
                // decimal place, so "2" reads back as "2,0".
                t1.AudibleStartText = "2";
                Check("Studio : « 2 » place la musique à 2 s", Math.Abs(t1.AudibleStartSeconds - 2) < 0.001
                    && t1.AudibleStartText == "2,0", t1.AudibleStartText);
                Check("Studio : mixage voix, 1 s de silence, musique", DescribeMix(studio, folder, "mix1") == "X-X", DescribeMix(studio, folder, "mix1"));
                // The duration is the music start (2 s) plus its length (1 s) = 0:03.
                Check("Studio : durée affichée = durée du son", studio.MixDurationText == "0:03", studio.MixDurationText);

                // Une durée (« m:ss ») est aussi acceptée, et le champ l'affiche
                // ainsi.
                t1.AudibleStartText = "1:30";
                Check("Studio : « 1:30 » compris", Math.Abs(t1.AudibleStartSeconds - 90) < 0.001
                    && t1.AudibleStartText == "1:30,0", t1.AudibleStartText);
                t1.AudibleStartText = "2,5";
                Check("Studio : « 2,5 » compris", Math.Abs(t1.AudibleStartSeconds - 2.5) < 0.001
                    && t1.AudibleStartText == "2,5", t1.AudibleStartText);

                // Nombre invalide : la piste ne bouge pas, le champ revient à
                // la position en cours.
                foreach (var bad in new[] { "abc", "", "-3", "1:75", "99999" })
                {
                    t1.AudibleStartText = bad;
                    // Each refused input must leave the start at the last valid 2.5 s.
                    Check($"Studio : « {bad} » refusé, la piste ne bouge pas", Math.Abs(t1.AudibleStartSeconds - 2.5) < 0.001, "");
                }
                var box = new System.Windows.Controls.TextBox { DataContext = t1 };
                box.SetBinding(System.Windows.Controls.TextBox.TextProperty,
                    new System.Windows.Data.Binding(nameof(StudioTrackViewModel.AudibleStartText)));
                box.Text = "abc";
                // UpdateSource pushes the text into the view model. The field must then show the
                // formatted value again, whether the input was refused or accepted.
                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)!.UpdateSource();
                Check("Studio : le champ réaffiche la position après une saisie refusée",
                    box.Text == "2,5", box.Text);
                box.Text = "4";
                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)!.UpdateSource();
                Check("Studio : le champ affiche la position validée",
                    box.Text == "4,0" && Math.Abs(t1.AudibleStartSeconds - 4) < 0.001, box.Text);

                // Le mixage commence au premier son : pas de silence au début.
                t0.AudibleStartText = "3";
                t1.AudibleStartText = "5";
                // Tracks at 3 s and 5 s must give a file starting at 3 s: X at 3–4, silence at
                // 4–5, X at 5–6.
                Check("Studio : pas de silence au début du son fini", DescribeMix(studio, folder, "mix2") == "X-X", DescribeMix(studio, folder, "mix2"));

                // Couper la moitié du début : ce qui reste ne bouge pas (il
                // commence à 0,5 s).
                t0.AudibleStartText = "0";
                t1.AudibleStartText = "3";
                // Cutting 50 % of a one-second track leaves its audible part at 0.5 s, where it
                // already was, with no shift.
                t0.TrimStartPercent = 50;
                Check("Studio : couper le début ne déplace pas ce qui reste",
                    Math.Abs(t0.AudibleStartSeconds - 0.5) < 0.001, "");

                // Une piste dont le début est coupé peut démarrer à 0 :
                // la coupe fait le décalage, sur l'écran comme dans le mixage.
                t0.AudibleStartText = "0";
                // Starting a cut track at 0 makes its raw start offset negative (−0.5 s); the cut
                // provides the shift.
                Check("Studio : une piste coupée peut démarrer à 0",
                    Math.Abs(t0.AudibleStartSeconds) < 0.001 && t0.StartOffsetSeconds < 0, "");
                // Blocks run 0–1 X (0.5 s of audio), 1–2 and 2–3 silent, 3–4 X for the track at 3
                // s.
                Check("Studio : mixage avec piste coupée placée à 0", DescribeMix(studio, folder, "mix3") == "X--X", DescribeMix(studio, folder, "mix3"));
                t0.TrimStartPercent = 0;
                // When the cut is removed, a negative offset must be clamped to 0 or more.
                Check("Studio : retirer la coupe ne fait jamais démarrer avant 0",
                    t0.StartOffsetSeconds >= 0 && t0.AudibleStartSeconds >= 0, "");

                // Une piste entièrement coupée est ignorée au mixage.
                var cutTrack = studio.Tracks[0];
                cutTrack.TrimStartPercent = 100;
                // A track cut entirely is left out of the specs. The one left must start at offset
                // 0.
                Check("Studio : piste coupée entièrement ignorée au mixage",
                    studio.BuildMixSpecs().Count == 1 && studio.BuildMixSpecs()[0].StartOffsetSeconds == 0, "");
                // An end-trim value of 100 is then set so the remaining checks run with this
                // setting.
                cutTrack.TrimStartPercent = 0; cutTrack.TrimEndPercent = 100;

                // Le Master du Studio ne touche que ce fichier : deux fois moins
                // fort à 50 %, silence à 0 %, le volume général intact.
                float fullMaster = MasterPeak(studio, folder, 100, "master100");
                float halfMaster = MasterPeak(studio, folder, 50, "master50");
                float muted = MasterPeak(studio, folder, 0, "master0");
                Check("Studio : Master à 50 % = mixage deux fois moins fort",
                    fullMaster > 0 && Math.Abs(halfMaster - fullMaster / 2) < 0.01,
                    $"{fullMaster:0.000} → {halfMaster:0.000}");
                Check("Studio : Master à 0 % = silence", muted < 0.0001f, $"{muted:0.0000}");
                var volumeBefore = vm.MasterVolumePercent;
                // The Studio Master is set to a value different from the current one, so a shared
                // setting would show up as a change.
                studio.MasterVolumePercent = volumeBefore == 40 ? 60 : 40;
                Check("Studio : bouger le Master du Studio ne touche pas le volume général",
                    vm.MasterVolumePercent == volumeBefore, $"{vm.MasterVolumePercent}");
                studio.MasterVolumePercent = 100;

                // Pendant un déplacement, l'échelle ne bouge pas ; elle se
                // réajuste au lâcher.
                var scaleBefore = studio.PixelsPerSecond;
                // While a track is being moved, the scale stays fixed and the timeline only
                // widens. A track at 60 s lasting 1 s needs 61 s × scale.
                t1.IsBeingMoved = true;
                t1.StartOffsetSeconds = 60;                          // sur une minute
                Check("Studio : échelle figée pendant le déplacement",
                    studio.PixelsPerSecond == scaleBefore, "");
                Check("Studio : la timeline s'allonge pour accueillir la piste",
                    studio.TimelineWidth >= 61 * scaleBefore - 1, "");
                // Releasing the track refits the scale, so 61 s must now fit with fewer pixels per
                // second.
                t1.IsBeingMoved = false;
                Check("Studio : la timeline se réajuste au lâcher",
                    studio.PixelsPerSecond < scaleBefore, "");

                studio.ResetCommand.Execute(null);
                Check("Studio : remis à zéro", studio.Tracks.Count == 0 && !studio.HasTracks, "");
            }
            catch (Exception ex)
            {
                failures++;
                log.Add("ÉCHEC  exception : " + ex);
            }

            // ---- Aucune erreur de liaison dans ce qui vient d'être construit
            // On laisse WPF finir la liaison de ce qui vient d'apparaître, puis
            // on compte ce qui a cassé depuis le début du test.
            await Flush();
            // Two known message kinds are left out and duplicates are merged. Only the first 15
            // are logged, but all of them are counted.
            var bindingErrors = bindings.Lines
                .Where(l => !l.Contains("ContentAlignment"))
                .Where(l => !l.Contains("AncestorType='System.Windows.Controls.TextBox'"))
                .Distinct().ToList();
            PresentationTraceSources.DataBindingSource.Listeners.Remove(bindings);
            PresentationTraceSources.DataBindingSource.Switch.Level = bindingLevel;
            Check("aucune erreur de liaison dans l'interface", bindingErrors.Count == 0,
                $"{bindingErrors.Count} erreur(s)");
            log.AddRange(bindingErrors.Take(15).Select(l => "       " + l));

            log.Add(failures == 0 ? "RÉSULTAT : tout est bon" : $"RÉSULTAT : {failures} échec(s)");
            // The result file is written on every path, including after an exception inside the
            // try.
            File.WriteAllLines(resultFile, log);
            return failures;
        }

        /// <summary>
        /// Une voix de synthèse stéréo : des impulsions à 130 Hz passées dans
        /// trois formants, en syllabes de 0,3 s toutes les 0,6 s. Elle sert de
        /// micro pour juger les voix de l'atelier.
        /// </summary>
        private static float[] SyntheticVoice(int seconds)
        {
            const int sampleRate = 44100;
            var data = new float[sampleRate * seconds * 2];
            double[] formants = { 700, 1200, 2600 };
            // Each formant keeps its last two outputs (y1, y2) as the state of its two-pole
            // resonator.
            var resonators = new (double y1, double y2)[formants.Length];

            double phase = 0;
            for (int n = 0; n < sampleRate * seconds; n++)
            {
                double t = n / (double)sampleRate;
                phase += 130.0 / sampleRate;                         // 130 Hz
                // When phase crosses 1, it is wrapped and one unit impulse is sent. This gives 130
                // pulses per second.
                double pulse = phase >= 1 ? (phase -= 1, 1.0).Item2 : 0;

                double wave = 0;
                for (int i = 0; i < formants.Length; i++)
                {
                    // r sets the resonance bandwidth, about 90 Hz. The filter is y = x − coeff·y1
                    // − r²·y2 with poles at the formant frequency.
                    double r = Math.Exp(-Math.PI * 90 / sampleRate);
                    double coeff = -2 * r * Math.Cos(2 * Math.PI * formants[i] / sampleRate);
                    double y = pulse - coeff * resonators[i].y1 - r * r * resonators[i].y2;
                    resonators[i] = (y, resonators[i].y1);
                    // Higher formants are weighted 1, 1/2 and 1/3 to give a falling spectrum.
                    wave += y / (i + 1);
                }

                double ms = (t * 1000) % 600;                        // une syllabe toutes les 0,6 s
                // The syllable envelope is a half sine over 0–300 ms and silence from 300–600 ms.
                // The 0.03 gain keeps the signal far below clipping.
                double envelope = ms < 300 ? Math.Sin(Math.PI * ms / 300) : 0;
                data[n * 2] = data[n * 2 + 1] = (float)(wave * envelope * 0.03);
            }
            return data;
        }

        /// <summary>
        /// L'empreinte d'une voix telle que le micro la lit : le niveau total
        /// (ce que fait le vumètre), la crête, l'énergie par bande de fréquences
        /// (le timbre) et la part d'énergie entre les syllabes (la diction :
        /// saccadé ou continu). Sert à comparer les voix entre elles.
        /// </summary>
        private static Fingerprint VoiceFingerprint(VoiceEffect effect)
        {
            const int bands = 10;
            // The same four-second voice goes into every effect, so differences between
            // fingerprints come only from the effect.
            float[] data = SyntheticVoice(FingerprintSeconds);
            using var chain = new VoiceChain(new SampleBufferProvider(data,
                NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)));
            chain.Apply(effect);

            var output = new float[data.Length];
            int written = 0;
            while (written < output.Length)
            {
                // Reads at most 4410 samples at a time. A zero read stops early, and written may
                // then be less than the input.
                int read = chain.Output.Read(output, written, Math.Min(4410, output.Length - written));
                if (read == 0) break;
                written += read;
            }
            var mono = new float[written / 2];
            for (int i = 0; i < mono.Length; i++) mono[i] = (output[i * 2] + output[i * 2 + 1]) / 2f;

            var spectrum = new double[bands];
            const int size = 2048;
            var fft = new NAudio.Dsp.Complex[size];
            int bits = (int)Math.Log2(size);
            // Analysis begins after the first second, so start-up tails are left out. 2048-point
            // Hann frames overlap by half.
            for (int start = 44100; start + size <= mono.Length; start += size / 2)
            {
                for (int x = 0; x < size; x++)
                {
                    fft[x].X = mono[start + x] * (float)NAudio.Dsp.FastFourierTransform.HannWindow(x, size);
                    fft[x].Y = 0;
                }
                NAudio.Dsp.FastFourierTransform.FFT(true, bits, fft);
                for (int b = 1; b < size / 2; b++)
                {
                    // Bin frequencies are clamped to 60–11999 Hz and spread over 10 log-spaced
                    // bands. 11999 still maps to band 9, never 10.
                    double freq = Math.Clamp(b * 44100.0 / size, 60, 11999);
                    int band = (int)(Math.Log(freq / 60) / Math.Log(12000.0 / 60) * bands);
                    spectrum[band] += fft[b].X * fft[b].X + fft[b].Y * fft[b].Y;
                }
            }

            // L'énergie entre les syllabes, par rapport à celle des syllabes.
            double gap = 1e-12, speech = 1e-12, peak = 0;
            for (int i = 44100; i < mono.Length; i++)
            {
                double ms = i * 1000.0 / 44100 % 600;
                double energy = mono[i] * (double)mono[i];
                // Energy between 300 and 400 ms is counted in neither sum. That leaves room for
                // effect tails after each syllable.
                if (ms < 300) speech += energy; else if (ms > 400) gap += energy;
                // The peak comes from the left channel only, skipping the first second like the
                // other measures.
                peak = Math.Max(peak, Math.Abs(output[i * 2]));
            }

            double rms = Math.Sqrt(mono.Skip(44100).Average(v => (double)v * v));
            double total = spectrum.Sum() + 1e-20;
            return new Fingerprint(rms, peak,
                spectrum.Select(b => 10 * Math.Log10(b / total + 1e-5)).ToArray(), gap / (gap + speech));
        }

        private sealed record Fingerprint(double Rms, double Peak, double[] Bands, double GapShare);

        /// <summary>Deux voix sont différentes si leur spectre, leur niveau ou
        /// leur diction changent de plusieurs décibels quelque part.</summary>
        private static double FingerprintDistance(Fingerprint a, Fingerprint b)
        {
            // The spectral distance is the RMS of the per-band dB differences. The weights make
            // 0.04 of gap share, or 4 dB of level, count as one unit.
            double spec = Math.Sqrt(a.Bands.Zip(b.Bands, (x, y) => (x - y) * (x - y)).Average());
            double gap = Math.Abs(a.GapShare - b.GapShare) * 25;     // saccadé ↔ continu
            double level = Math.Abs(20 * Math.Log10((a.Rms + 1e-6) / (b.Rms + 1e-6))) * 0.25;
            return spec + gap + level;
        }

        /// <summary>Un morceau de mémoire lu comme une entrée micro : la chaîne
        /// l'analyse et la fait sonner, comme sur le direct.</summary>
        private sealed class SampleBufferProvider : NAudio.Wave.ISampleProvider
        {
            private readonly float[] _data;
            private int _position;
            public NAudio.Wave.WaveFormat WaveFormat { get; }

            public SampleBufferProvider(float[] samples, NAudio.Wave.WaveFormat format)
            {
                _data = samples;
                WaveFormat = format;
            }

            /// <summary>
            /// Returns fewer samples at the end of the array and 0 after it, which ends the read
            /// loops.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                int n = Math.Min(count, _data.Length - _position);
                Array.Copy(_data, _position, buffer, offset, n);
                _position += n;
                return n;
            }
        }

        /// <summary>« Normale » est un état à part, pas un réglage qui vaudrait
        /// zéro partout : il doit ressortir à l'identique, sans retard.</summary>
        private static bool NormalPassesUntouched()
        {
            float[] data = SyntheticVoice(1);
            using var chain = new VoiceChain(new SampleBufferProvider(data,
                NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)));
            chain.Apply(new VoiceEffect());

            var output = new float[data.Length];
            int written = 0;
            while (written < output.Length)
            {
                int read = chain.Output.Read(output, written, Math.Min(4410, output.Length - written));
                if (read == 0) break;
                written += read;
            }
            // The output must have the same length as the input, and every sample must match
            // within 0.0001. A delay or a missing tail fails.
            return written == data.Length && data.Zip(output).All(p => Math.Abs(p.First - p.Second) < 0.0001f);
        }

        /// <summary>
        /// Fait passer une voix par toute la chaîne (effets, Console avec ses
        /// bandes, nettoyage du micro), Console et nettoyage éteints puis
        /// allumés, et la lit en octets comme la carte son la lit : aucune
        /// erreur ne doit survenir.
        /// </summary>
        private static bool PlaysLikeSoundCard(VoiceEffect effect)
        {
            // Each voice runs twice: Console and cleanup off, then on. Any exception in either
            // pass makes the method return false.
            foreach (bool enabled in new[] { false, true })
            {
                try
                {
                    using var chain = new VoiceChain(new SampleBufferProvider(SyntheticVoice(1),
                        NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)));
                    chain.Apply(effect);

                    var console = new ConsoleSettings { Enabled = enabled };
                    console.Bands[0].Enabled = true;
                    console.Bands[3].GainDb = 4;
                    chain.ApplyConsole(console);
                    chain.SetCleanup(enabled, enabled, 60);

                    // The float output is read as bytes through SampleToWaveProvider. 14112 bytes
                    // = 1764 stereo float frames = 40 ms.
                    var output = new SampleToWaveProvider(chain.Output);
                    var buffer = new byte[14112];
                    while (output.Read(buffer, 0, buffer.Length) > 0) { }
                }
                catch (Exception) { return false; }
            }
            return true;
        }

        /// <summary>
        /// L'atelier de voix et la Console tels qu'ils sont, avec une voix
        /// allumée (Démon) et des mesures posées : le gain retiré par le
        /// compresseur, les niveaux d'entrée et de sortie, le spectre. Les
        /// captures servent à regarder l'effet de chaque élément plutôt que
        /// des chiffres.
        /// </summary>
        private static async Task SaveWorkshopPictures(MainViewModel vm, MainWindow window, string folder)
        {
            void Render()
            {
                window.UpdateLayout();
                SavePicture(window.VoiceWorkshop, Path.Combine(folder, "atelier-voix.png"));
            }

            // Les captures montrent la voix « Démon » allumée.
            vm.Voice.SelectVoiceCommand.Execute(vm.Voice.Voices.First(v => v.Name == "Démon"));
            vm.CurrentView = AppView.Voice;
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // The fixed seed 3 makes the sample bars and spectrum the same on every run, so
            // screenshots can be compared.
            var random = new Random(3);
            vm.Voice.VoiceBars = Enumerable.Range(0, 44)
                .Select(i => (float)Math.Clamp(Math.Exp(-i / 22.0) * (0.5 + random.NextDouble() * 0.6), 0, 1)).ToArray();
            Render();

            // Onglet Console : gain retiré de 7 dB, niveaux d'entrée et de
            // sortie, un spectre avec les bosses d'une voix.
            vm.CurrentView = AppView.Console;
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var console = vm.Console;
            console.GainReductionDb = 7;
            console.InputLevel = 0.55;
            console.OutputLevel = 0.72;
            console.Spectrum = Enumerable.Range(0, 1024).Select(k =>
            {
                // The fake spectrum peaks at 280 Hz and falls 11 dB per octave from there, with
                // ripple and noise added.
                double f = Math.Max(k, 1) * 44100.0 / 2048;
                return (float)(-34 - 11 * Math.Abs(Math.Log2(f / 280)) + 7 * Math.Sin(k * 1.7) + 5 * random.NextDouble());
            }).ToArray();
            window.UpdateLayout();
            SavePicture(window.ConsoleWorkshop, Path.Combine(folder, "atelier-console.png"));
        }

        private static void SavePicture(System.Windows.FrameworkElement element, string path)
        {
            // The size is rounded up, so no partial pixel is cut. It is zero if the element was
            // never laid out.
            int width = (int)Math.Ceiling(element.ActualWidth);
            int height = (int)Math.Ceiling(element.ActualHeight);

            // L'élément est sur fond transparent : on peint d'abord la même
            // couleur que la fenêtre, puis on y pose l'élément.
            var drawing = new System.Windows.Media.DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(
                    (System.Windows.Media.Brush)Application.Current.FindResource("AppBackgroundBrush"),
                    null, new Rect(0, 0, width, height));
                // The absolute viewbox with no stretch draws the element at 1:1 from the top-left
                // over the painted background.
                context.DrawRectangle(new System.Windows.Media.VisualBrush(element)
                {
                    ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, width, height),
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top
                }, null, new Rect(0, 0, width, height));
            }
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var file = File.Create(path);
            encoder.Save(file);
        }

        /// <summary>Enregistre une seconde de son pur à 440 Hz au chemin voulu.</summary>
        private static string MakeOneSecond(string path)
        {
            var sine = new SignalGenerator(44100, 1)
            {
                Gain = 0.2, Frequency = 440, Type = SignalGeneratorType.Sin
            };
            // Take limits the endless generator to one second. The file is written as 16-bit PCM.
            var sample = sine.Take(TimeSpan.FromSeconds(1));
            NAudio.Wave.WaveFileWriter.CreateWaveFile16(path, sample);
            return path;
        }

        /// <summary>
        /// Résume où se trouvent les sons d'un mixage ainsi que ses silences ;
        /// 'X' pour un bloc d'une seconde où le son est audible.
        /// </summary>
        private static string DescribeSeconds(string path)
        {
            using var reader = new NAudio.Wave.AudioFileReader(path);
            var samples = reader.ToSampleProvider();
            int samplesPerBlock = reader.WaveFormat.SampleRate * reader.WaveFormat.Channels;
            var block = new float[samplesPerBlock];
            var sb = new System.Text.StringBuilder();
            int read;
            // Each block is one second of samples. The loop stops when a read returns 10 % of a
            // block or less, so a short tail adds no letter.
            while ((read = samples.Read(block, 0, block.Length)) > samplesPerBlock / 10)
            {
                // A second counts as audible if any sample goes over 0.01.
                bool audible = block.Take(read).Any(s => Math.Abs(s) > 0.01f);
                sb.Append(audible ? 'X' : '-');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Génère un WAV de 2 secondes à un niveau léger.
        /// </summary>
        private static string MakeTone(string path, double frequency)
        {
            var gen = new SignalGenerator(44100, 1)
            {
                Gain = 0.001,
                Frequency = frequency,
                Type = SignalGeneratorType.Sin
            };
            var sample = gen.Take(TimeSpan.FromSeconds(2));
            NAudio.Wave.WaveFileWriter.CreateWaveFile16(path, sample);
            return path;
        }

        /// <summary>Mixe le Studio à plein volume et résume où sont ses sons.</summary>
        private static string DescribeMix(StudioViewModel studio, string folder, string name)
        {
            var path = Path.Combine(folder, name + ".wav");
            StudioMixer.Mixdown(studio.BuildMixSpecs(), path, 100);
            return DescribeSeconds(path);
        }

        private static float MasterPeak(StudioViewModel studio, string folder, double masterPercent, string name)
        {
            var path = Path.Combine(folder, name + ".wav");
            StudioMixer.Mixdown(studio.BuildMixSpecs(), path, masterPercent);
            using var reader = new NAudio.Wave.AudioFileReader(path);
            var samples = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
            float peak = 0;
            int read;
            while ((read = reader.Read(samples, 0, samples.Length)) > 0)
                for (int i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs(samples[i]));
            return peak;
        }

        /// <summary>Laisse WPF finir les liaisons et rendus en attente.</summary>
        internal static Task Flush()
        {
            return Application.Current.Dispatcher.InvokeAsync(() => { },
                System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;
        }

        /// <summary>Niveau moyen d'un son de référence après son passage dans le provider.</summary>
        internal static float Measure(NAudio.Wave.ISampleProvider provider, int skip = 22050)
        {
            var output = new float[44100];
            provider.Read(output, 0, output.Length);
            // Only one 44100-sample read is made. The RMS covers what follows the skipped start,
            // and a short read leaves trailing zeros in the average.
            return (float)Math.Sqrt(output.Skip(skip).Average(v => (double)v * v));
        }

        /// <summary>Gain mesuré (en dB) d'une chaîne sur un son pur à la fréquence donnée.</summary>
        internal static double EqFrequencyResponse(double hz, Func<NAudio.Wave.ISampleProvider, NAudio.Wave.ISampleProvider> build)
        {
            var tone = build(new SignalGenerator(44100, 2) { Gain = 0.1, Frequency = hz, Type = SignalGeneratorType.Sin });
            // A result of 0 dB means the chain leaves this frequency unchanged.
            return 20 * Math.Log10(Measure(tone) / (0.1 / Math.Sqrt(2)));
        }

        internal static NAudio.Wave.ISampleProvider Equalize(NAudio.Wave.ISampleProvider tone, params EqBandSettings[] bands)
        {
            var eq = new ParametricEqSampleProvider(tone);
            // The second argument of Set is passed as true for every EQ measured here.
            eq.Set(bands, true);
            return eq;
        }

        internal static NAudio.Wave.ISampleProvider Compress(NAudio.Wave.ISampleProvider tone, CompressorSettings settings)
        {
            var comp = new CompressorSampleProvider(tone);
            comp.Set(settings);
            return comp;
        }

        /// <summary>Volume mesuré après le compresseur de la console avec ces réglages.</summary>
        internal static double ConsoleLevel(CompressorSettings settings)
        {
            var tone = new SignalGenerator(44100, 2) { Gain = 0.5, Frequency = 500, Type = SignalGeneratorType.Sin };
            // Multiplying by √2 turns the sine RMS back into peak level. An untouched 0.5 sine
            // gives −6.02 dB.
            return 20 * Math.Log10(Measure(Compress(tone, settings)) * Math.Sqrt(2));
        }

        /// <summary>
        /// Collecte les messages d'erreur de liaison de WPF.
        /// </summary>
        private sealed class BindingErrors : TraceListener
        {
            public List<string> Lines { get; } = new();
            public override void Write(string message) { }
            public override void WriteLine(string message)
            {
                // Only Error-level binding messages reach this listener, and blank lines are
                // dropped.
                if (!string.IsNullOrWhiteSpace(message)) Lines.Add(message);
            }
        }
    }
}
