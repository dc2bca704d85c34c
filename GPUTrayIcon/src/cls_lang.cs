/*
 * Chooses the UI language once, at construction, and fills a cls_lan_string with that language's
 * texts. The constructor takes a four-character language ID from the STRING_DC_MODE_UPDATE setting
 * if the table knows that ID. Otherwise it uses the last four hex digits of the OS user-default UI
 * language. It hands the ID to my_get_lang_string, which sets the texts through one switch. Any
 * exception during selection falls back to the "0400" English entry, and IDs the table lacks land
 * in its default case with the same English texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;  

namespace GPUTrayIcon
{
    public class cls_lang
    {
        /// <summary>
        /// Receives all texts. It is created first in the constructor, so the catch fallback always
        /// has an object to fill.
        /// </summary>
        public cls_lan_string m_lan_str;
        public string m_lanID;

        /// <summary>
        /// Returns the user's UI language as a LANGID; only its low 16 bits are used below.
        /// </summary>
        [DllImportAttribute("kernel32.dll ", EntryPoint = "GetUserDefaultUILanguage")]
        public static extern int GetUserDefaultUILanguage();


        public cls_lang()
        {
            // Set to "0400" before selection; the chosen ID is passed straight to
            // my_get_lang_string rather than stored here.
            m_lanID = "0400";

            try
            {
                m_lan_str = new cls_lan_string();
                // Lowercased so that a setting such as "040C" matches the lowercase case labels. A
                // null setting throws here and ends in the "0400" fallback.
                string curlanID = Properties.Settings.Default.STRING_DC_MODE_UPDATE.ToLower();
                // A value that is not exactly four characters long, the empty string included, is
                // ignored in favour of the OS UI language.
                if (curlanID.Length != 4)
                {
                    int uiLanguage;
                    String curLanID;
                    uiLanguage = GetUserDefaultUILanguage();
                    // Formats the LANGID as eight lowercase hex digits and keeps the last four.
                    // Example: 0x040C (1036) gives "0000040c", and "040c" selects the French
                    // texts.
                    curLanID = uiLanguage.ToString("x8").Substring(4, 4);

                    // An OS language without an entry reaches the default case of
                    // my_get_lang_string and gets English.
                    my_get_lang_string(curLanID);
                }
                else
                {
                    // A four-character setting is checked against the supported IDs before it is
                    // used.
                    switch (curlanID)
                    {
                        // These labels are exactly the IDs that have an entry in
                        // my_get_lang_string, so the setting wins only when the table can serve
                        // it.
                        case "0400":
                        case "0409":
                        case "0c09":
                        case "1009":
                        case "0404":
                        case "0804":
                        case "0411":
                        case "0412":
                        case "0407":
                        case "040c":
                        case "0410":
                        case "0419":
                        case "040a":
                        case "0c0a":
                        case "0416":
                        case "0816":
                        case "0813":
                        case "0405":
                        case "040e":
                        case "0415":
                        case "0401":
                        case "2001":
                        case "0c01":
                            // The setting's ID goes straight to the table and bypasses the OS
                            // language entirely.
                            my_get_lang_string(curlanID);
                            break;
                        // A four-character setting that is not in the list, such as "0000", is
                        // treated like no setting at all.
                        default:
                            int uiLanguage;
                            String curLanID;
                            uiLanguage = GetUserDefaultUILanguage();
                            curLanID = uiLanguage.ToString("x8").Substring(4, 4);
                            my_get_lang_string(curLanID);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Reached, for instance, when the setting is null; the English entry is applied to
                // the object created at the start of the try.
                my_get_lang_string("0400");
            }

        }


        /// <summary>
        /// Sets the texts for one language ID. IDs must be lowercase, as both callers produce them.
        /// Case labels that share a block are variants served with the same texts.
        /// </summary>
        private void my_get_lang_string(string p_ID)
        {
            // Each entry assigns every text property, so the object never mixes two languages.
            switch (p_ID)
            {
                // English texts, identical to those of the default case.
                case "0400":
                case "0409":
                case "0c09":
                case "1009":
                    // The two tray menu texts and DataNotAvailable are the same English strings in
                    // every entry; only the four notification texts change per language.
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Please make sure the AC adapter is connected before running this application";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ enabled : currently running on Intel GPU";
                    m_lan_str.ToastConfigNotFound = "GPU overclock is not working because the configuration file is missing or corrupt";
                    m_lan_str.ToastAdminMust = "BRIVERIA GPU Tweak can only run in accounts with administrative prilivileges";

                    // NotifyStringHorizontalRight is not assigned here or in the default case, so
                    // it keeps the false it got when the object was created.
                    m_lan_str.NotifyStringTooLong = false;
                    break;

                // Chinese texts in traditional characters.
                case "0404":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "在執行此應用程式之前，請確保電源供應器已經接妥。";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™已啟用：目前正在使用Intel GPU.";
                    m_lan_str.ToastConfigNotFound = "設定檔遺失或損毀，無法啟動ASUS GPU Tweak的GPU超頻功能。";
                    m_lan_str.ToastAdminMust = "BRIVERIA GPU Tweak只能以系統管理員帳戶權限執行。";
                    m_lan_str.NotifyStringTooLong = false;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Chinese texts in simplified characters.
                case "0804":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "在进行 GPU 超频之前，请确定电脑已连接电源。";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ 已开启：当前正在使用 Intel® GPU。";
                    m_lan_str.ToastConfigNotFound = "配置文件丢失或损坏，无法运行 GPU 超频功能。";
                    m_lan_str.ToastAdminMust = "需管理员权限才能运行 BRIVERIA GPU Tweak。";
                    m_lan_str.NotifyStringTooLong = false;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Japanese texts.
                case "0411":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "GPUのオーバークロックを行うため、電源にコンピューターが接続されてていることを確認してください。";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ が有効になっています: Intel® GPUを使用中です。";
                    m_lan_str.ToastConfigNotFound = "GPUのオーバークロックに失敗しました。設定ファイルが存在しない、または壊れています。";
                    m_lan_str.ToastAdminMust = "BRIVERIA GPU Tweakを使用するには管理者権限が必要です。";
                    m_lan_str.NotifyStringTooLong = false;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Korean texts.
                case "0412":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "GPU 오버클로킹이 작동하려면 컴퓨터에 전원이 연결되어 있는지 확인하십시오.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ 활성화 : 현재  Intel® GPU가 실행 중입니다.";
                    m_lan_str.ToastConfigNotFound = "GPU 오버클로킹 오류입니다. 구성 파일이 누락되었거나 파손되었습니다.";
                    m_lan_str.ToastAdminMust = "BRIVERIA GPU Tweak을 실행하려면 관리자로 접속해야 합니다.";
                    m_lan_str.NotifyStringTooLong = false;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // German texts. This entry and the Western and Central European entries after it,
                // except Russian, set NotifyStringTooLong true.
                case "0407":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Damit die GPU-Übertaktung funktioniert, stellen Sie sicher, dass Sie Ihren Computer an eine Stromquelle anschließen.";
                    m_lan_str.DgpuNotify = "NVIDIA ® Optimus ™ aktiviert: aktuell laufende Intel® GPU.";
                    m_lan_str.ToastConfigNotFound = "GPU-Übertaktung fehlgeschlagen. Konfigurationsdatei fehlt oder ist beschädigt.";
                    m_lan_str.ToastAdminMust = "Sie benötigen Administratorzugriff, um BRIVERIA GPU Tweak auszuführen.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // French texts.
                case "040c":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Veuillez relier votre ordinateur à une source d'alimentation avant d'exécuter cette application.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ activé : processeur graphique Intel® détecté.";
                    m_lan_str.ToastConfigNotFound = "L'overclocking du GPU a échoué. Le fichier de configuration est introuvable ou endommagé.";
                    m_lan_str.ToastAdminMust = "Vous devez disposer de privilèges d’administration pour pouvoir utiliser BRIVERIA GPU Tweak.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Italian texts.
                case "0410":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "L'overclock della GPU è disponibile solamente quando il computer è collegato ad una fonte di alimentazione.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ abilitato: GPU Intel® attualmente in uso.";
                    m_lan_str.ToastConfigNotFound = "Overclock della GPU non riuscito. File di configurazione non presente o danneggiato.";
                    m_lan_str.ToastAdminMust = "Per usare BRIVERIA GPU Tweak sono necessari i privilegi di amministratore.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Russian texts, with NotifyStringTooLong false like the Asian entries.
                case "0419":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Для разгона GPU подключите к компьютеру блок питания.";
                    m_lan_str.DgpuNotify = "Включен NVIDIA Optimus: работает Intel GPU.";
                    m_lan_str.ToastConfigNotFound = "Ошибка при разгоне GPU. Конфигурационный файл отсутствует или поврежден.";
                    m_lan_str.ToastAdminMust = "Для запуска BRIVERIA GPU Tweak необходимо иметь права администратора.";
                    m_lan_str.NotifyStringTooLong = false;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Spanish texts, shared by two IDs.
                case "040a":
                case "0c0a":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Para que la tecnología overclocking de GPU funcione, asegúrese de enchufar el equipo una fuente de alimentación.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ habilitado: ejecutando actualmente la GPU de Intel®.";
                    m_lan_str.ToastConfigNotFound = "Error de overclocking de GPU. El archivo de configuración falta o está dañado.";
                    m_lan_str.ToastAdminMust = "Necesita acceso administrativo para ejecutar BRIVERIA GPU Tweak.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Portuguese texts, shared by two IDs.
                case "0416":
                case "0816":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Para que o overclocking da GPU funcione, ligue o seu computador a uma fonte de alimentação.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ ativado: a executar Intel® GPU.";
                    m_lan_str.ToastConfigNotFound = "O overclocking da GPU falhou. O ficheiro de configuração está em falta ou danificado.";
                    m_lan_str.ToastAdminMust = "É necessário possuir direitos de administrador para executar o BRIVERIA GPU Tweak.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Dutch texts.
                case "0813":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Om de GPU te kunnen overklokken moet de computer op de netvoeding aangesloten zijn.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ is actief: draait momenteel met een Intel® GPU.";
                    m_lan_str.ToastConfigNotFound = "Het overklokken van de GPU is mislukt. Het configuratiebestand ontbreekt of is beschadigd.";
                    m_lan_str.ToastAdminMust = "U moet administratorrechten hebben om BRIVERIA GPU Tweak te kunnen gebruiken.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Czech texts.
                case "0405":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Aby přetaktování GPU mohlo fungovat, nezapomeňte připojit počítač ke zdroji napájení.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ je aktivováno: aktuálně je používáno Intel® GPU.";
                    m_lan_str.ToastConfigNotFound = "Přetaktování GPU se nezdařilo. Konfigurační soubor chybí nebo je poškozen.";
                    m_lan_str.ToastAdminMust = "Ke spuštění BRIVERIA GPU Tweak je vyžadováno oprávnění správce.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Hungarian texts.
                case "040e":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Ahhoz, hogy a GPU túlhajtás működhessen, a számítógépet áramforráshoz kell csatlakoztatnia.";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ engedélyezve: jelenleg Intel® GPU fut.";
                    m_lan_str.ToastConfigNotFound = "A GPU túlhajtás nem sikerült. A konfigurációs fájl hiányzik vagy sérült.";
                    m_lan_str.ToastAdminMust = "Az BRIVERIA GPU Tweak futtatásához rendszergazda jogosultság szükséges.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;
                // Polish texts.
                case "0415":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Aby zapewnić działanie przetaktowania procesora graficznego, należy upewnić się, że komputer został podłączony do źródła zasilania.";
                    m_lan_str.DgpuNotify = "Technologia NVIDIA® Optimus™ włączona: aktualnie uruchamiany jest procesor graficzny Intel®.";
                    m_lan_str.ToastConfigNotFound = "Przetaktowanie procesora graficznego nie powiodło się. Brak pliku konfiguracji lub jest on uszkodzony.";
                    m_lan_str.ToastAdminMust = "Do uruchomienia aplikacji BRIVERIA GPU Tweak wymagany jest dostęp administracyjny.";
                    m_lan_str.NotifyStringTooLong = true;
                    m_lan_str.NotifyStringHorizontalRight = false;
                    break;

                // Arabic texts, shared by three IDs.
                case "0401":
                case "2001":
                case "0c01":
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "تمكينلجعل رفع تردد التشغيل الخاص بـGPU (وحدة معالجة الرسوميات) يعمل؛ تأكد أنك قمت بتوصيل حاسوبك بمصدر طاقة.";
                    m_lan_str.DgpuNotify = "تمكين  NVIDIA® Optimus TM: المُشغَّل حاليًا ھو ®Intel .GPU";
                    m_lan_str.ToastConfigNotFound = "فشل رفع تردد التشغيل الخاص بـGPU (وحدة معالجة الرسوميات). ملف التهيئة مفقود أو تالف.";
                    m_lan_str.ToastAdminMust = "تحتاج إلى وصول إداري لتشغيل GPU Tweak من BRIVERIA";

                    m_lan_str.NotifyStringTooLong = true;
                    // The only entry that sets NotifyStringHorizontalRight true.
                    m_lan_str.NotifyStringHorizontalRight = true;
                    break;


                // Any ID without a case, such as one read from the OS for a language the table
                // lacks, gets the English texts.
                default:
                    m_lan_str.TrayICON_Open = "Open";
                    m_lan_str.TrayICON_Exit = "Exit";
                    m_lan_str.DataNotAvailable = "N/A";
                    m_lan_str.ACModeNotify = "Please make sure the AC adapter is connected before running this application";
                    m_lan_str.DgpuNotify = "NVIDIA® Optimus™ enabled : currently running on Intel GPU";
                    m_lan_str.ToastConfigNotFound = "GPU overclock is not working because the configuration file is missing or corrupt";
                    m_lan_str.ToastAdminMust = "BRIVERIA GPU Tweak can only run in accounts with administrative prilivileges";
                    m_lan_str.NotifyStringTooLong = false;
                    break;
            }
        }

        /// <summary>
        /// Returns the characters of input in reverse order; null or empty input gives an empty
        /// string rather than null.
        /// </summary>
        private string reverse_string(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // Reverses UTF-16 code units one by one, so a surrogate pair comes out with its two
            // halves swapped.
            char[] arr = input.ToCharArray();
            Array.Reverse(arr);
            return new string(arr);
        }
    }
} //namespace GPUTrayIcon
