/*
 * Supplies built-in translations for a fixed set of English interface strings and copies them into
 * a caller's per-language tables. Two parallel structures drive this: a list of language codes and
 * a table of rows, where each English key maps to an array whose positions line up with that code
 * list. A single call to Merge walks every row, checks that its length matches the code count, and
 * writes each translation into the inner dictionary for the matching code when the caller has one.
 * The key itself is the English text, so a caller keeps the English as the lookup key and fills in
 * the other languages from here.
 */
namespace FreeVideoConverter.Services;

/// <summary>
/// Holds no instance state: both tables are read-only static data, and the only entry point takes
/// the caller's translation store as a parameter and mutates it in place.
/// </summary>
internal static class SharedVideoTranslations
{
    /// <summary>
    /// The order of these codes is the column order for every row below. Position 0 is simplified
    /// Chinese and position 8 is Russian, so a row's i-th string belongs to Codes[i]. Reordering,
    /// inserting or removing a code changes which language each existing string is assigned to, so
    /// every row would have to be edited to match. The length of this array is also the expected
    /// length of every row, which Merge checks.
    /// </summary>
    private static readonly string[] Codes =
    [
        "zh-CN", "zh-TW", "es", "pt-BR", "de", "fr", "ja", "ko", "ru"
    ];

    /// <summary>
    /// Keys are the English source strings, compared ordinally, so a caller's key must match
    /// exactly, including case, punctuation, typographic dashes and embedded newlines. Each value
    /// array holds one translation per entry in Codes, in the same order. Keys containing
    /// placeholders such as {0} and {1} have translations that keep those same placeholders, so the
    /// same arguments fit whichever language is picked. Because the initializer uses indexer
    /// assignment, a repeated key would quietly replace the earlier row instead of throwing. The
    /// "of" row uses "/" for Japanese and Korean rather than a word.
    /// </summary>
    private static readonly Dictionary<string, string[]> Rows = new(StringComparer.Ordinal)
    {
        ["Preserve all audio, subtitle and chapter tracks"] = [
            "保留所有音轨、字幕轨和章节",
            "保留所有音軌、字幕軌與章節",
            "Conservar todas las pistas de audio, subtítulos y capítulos",
            "Preservar todas as faixas de áudio, legendas e capítulos",
            "Alle Audio-, Untertitel- und Kapitelspuren beibehalten",
            "Conserver toutes les pistes audio, de sous-titres et les chapitres",
            "すべての音声・字幕・チャプタートラックを保持",
            "모든 오디오, 자막 및 챕터 트랙 유지",
            "Сохранять все аудиодорожки, субтитры и главы"
        ],
        ["No partial output was created."] = [
            "未创建不完整的输出文件。",
            "未建立不完整的輸出檔案。",
            "No se creó ninguna salida parcial.",
            "Nenhuma saída parcial foi criada.",
            "Es wurde keine Teilausgabe erstellt.",
            "Aucune sortie partielle n’a été créée.",
            "部分出力は作成されませんでした。",
            "부분 출력이 생성되지 않았습니다.",
            "Частичный результат не создавался."
        ],
        ["Could not remove the partial output: {0}"] = [
            "无法删除不完整的输出文件：{0}",
            "無法刪除不完整的輸出檔案：{0}",
            "No se pudo eliminar la salida parcial: {0}",
            "Não foi possível remover a saída parcial: {0}",
            "Die Teilausgabe konnte nicht entfernt werden: {0}",
            "Impossible de supprimer la sortie partielle : {0}",
            "部分出力を削除できませんでした：{0}",
            "부분 출력을 제거할 수 없습니다: {0}",
            "Не удалось удалить частичный результат: {0}"
        ],

        ["of"] = [
            "共",
            "共",
            "de",
            "de",
            "von",
            "sur",
            "/",
            "/",
            "из"
        ],

        ["HDR handling"] = [
            "HDR 处理",
            "HDR 處理",
            "Tratamiento de HDR",
            "Tratamento de HDR",
            "HDR-Verarbeitung",
            "Traitement HDR",
            "HDR の処理",
            "HDR 처리",
            "Обработка HDR"
        ],
        ["Automatic — preserve HDR for 10-bit codecs; otherwise convert to SDR"] = [
            "自动 — 对 10 位编码保留 HDR，否则转换为 SDR",
            "自動 — 對 10 位元編碼保留 HDR，否則轉換為 SDR",
            "Automático: conservar HDR con códecs de 10 bits; de lo contrario, convertir a SDR",
            "Automático — preservar HDR para codecs de 10 bits; caso contrário, converter para SDR",
            "Automatisch — HDR bei 10-Bit-Codecs erhalten, andernfalls in SDR umwandeln",
            "Automatique — conserver le HDR pour les codecs 10 bits, sinon convertir en SDR",
            "自動 — 10 ビットコーデックでは HDR を保持し、それ以外は SDR に変換",
            "자동 — 10비트 코덱은 HDR을 유지하고, 그 외에는 SDR로 변환",
            "Автоматически — сохранять HDR для 10-битных кодеков, иначе преобразовывать в SDR"
        ],
        ["Preserve HDR (10-bit HEVC, AV1 or VP9)"] = [
            "保留 HDR（10 位 HEVC、AV1 或 VP9）",
            "保留 HDR（10 位元 HEVC、AV1 或 VP9）",
            "Conservar HDR (HEVC, AV1 o VP9 de 10 bits)",
            "Preservar HDR (HEVC, AV1 ou VP9 de 10 bits)",
            "HDR erhalten (10-Bit-HEVC, AV1 oder VP9)",
            "Conserver le HDR (HEVC, AV1 ou VP9 10 bits)",
            "HDR を保持（10 ビット HEVC、AV1 または VP9）",
            "HDR 유지(10비트 HEVC, AV1 또는 VP9)",
            "Сохранять HDR (10-битный HEVC, AV1 или VP9)"
        ],
        ["Convert HDR to SDR for broad compatibility"] = [
            "将 HDR 转换为 SDR 以获得广泛兼容性",
            "將 HDR 轉換為 SDR 以獲得廣泛相容性",
            "Convertir HDR a SDR para una amplia compatibilidad",
            "Converter HDR para SDR para ampla compatibilidade",
            "HDR für breite Kompatibilität in SDR umwandeln",
            "Convertir le HDR en SDR pour une large compatibilité",
            "幅広い互換性のため HDR を SDR に変換",
            "폭넓은 호환성을 위해 HDR을 SDR로 변환",
            "Преобразовать HDR в SDR для широкой совместимости"
        ],

        ["Preparing join"] = [
            "正在准备合并", "正在準備合併", "Preparando la unión", "Preparando a união",
            "Zusammenfügen wird vorbereitet", "Préparation de l’assemblage", "結合を準備中",
            "병합 준비 중", "Подготовка объединения"
        ],
        ["Preparing"] = [
            "正在准备", "正在準備", "Preparando", "Preparando", "Vorbereitung",
            "Préparation", "準備中", "준비 중", "Подготовка"
        ],
        ["Joining"] = [
            "正在合并", "正在合併", "Uniendo", "Unindo", "Wird zusammengefügt",
            "Assemblage", "結合中", "병합 중", "Объединение"
        ],
        ["Converting"] = [
            "正在转换", "正在轉換", "Convirtiendo", "Convertendo", "Wird konvertiert",
            "Conversion", "変換中", "변환 중", "Преобразование"
        ],
        ["Finalizing"] = [
            "正在完成", "正在完成", "Finalizando", "Finalizando", "Wird abgeschlossen",
            "Finalisation", "完了処理中", "마무리 중", "Завершение"
        ],
        ["Completed"] = [
            "已完成", "已完成", "Completado", "Concluído", "Abgeschlossen", "Terminé",
            "完了", "완료", "Завершено"
        ],
        ["Cancelled"] = [
            "已取消", "已取消", "Cancelado", "Cancelado", "Abgebrochen", "Annulé",
            "キャンセル済み", "취소됨", "Отменено"
        ],
        ["Failed"] = [
            "失败", "失敗", "Error", "Falhou", "Fehlgeschlagen", "Échec", "失敗", "실패", "Ошибка"
        ],
        ["The media engine stopped before finishing. Open diagnostics for details."] = [
            "媒体引擎在完成前停止。请打开诊断信息查看详情。",
            "媒體引擎在完成前停止。請開啟診斷資訊查看詳情。",
            "El motor multimedia se detuvo antes de terminar. Abra el diagnóstico para ver los detalles.",
            "O mecanismo de mídia parou antes de concluir. Abra o diagnóstico para obter detalhes.",
            "Die Medien-Engine wurde vor Abschluss beendet. Öffnen Sie die Diagnose für Details.",
            "Le moteur multimédia s’est arrêté avant la fin. Ouvrez le diagnostic pour plus de détails.",
            "メディアエンジンが完了前に停止しました。詳細は診断を開いてください。",
            "미디어 엔진이 완료 전에 중지되었습니다. 자세한 내용은 진단을 여십시오.",
            "Медиа-движок остановился до завершения. Откройте диагностику для подробностей."
        ],
        ["The conversion could not be completed. Open diagnostics for details."] = [
            "无法完成转换。请打开诊断信息查看详情。",
            "無法完成轉換。請開啟診斷資訊查看詳情。",
            "No se pudo completar la conversión. Abra el diagnóstico para ver los detalles.",
            "Não foi possível concluir a conversão. Abra o diagnóstico para obter detalhes.",
            "Die Konvertierung konnte nicht abgeschlossen werden. Öffnen Sie die Diagnose für Details.",
            "La conversion n’a pas pu être terminée. Ouvrez le diagnostic pour plus de détails.",
            "変換を完了できませんでした。詳細は診断を開いてください。",
            "변환을 완료할 수 없습니다. 자세한 내용은 진단을 여십시오.",
            "Не удалось завершить преобразование. Откройте диагностику для подробностей."
        ],
        ["The preview engine could not be started. Reinstall the application and try again."] = [
            "无法启动预览引擎。请重新安装应用后重试。",
            "無法啟動預覽引擎。請重新安裝應用程式後再試。",
            "No se pudo iniciar el motor de vista previa. Reinstale la aplicación e inténtelo de nuevo.",
            "Não foi possível iniciar o mecanismo de prévia. Reinstale o aplicativo e tente novamente.",
            "Die Vorschau-Engine konnte nicht gestartet werden. Installieren Sie die Anwendung neu und versuchen Sie es erneut.",
            "Impossible de démarrer le moteur d’aperçu. Réinstallez l’application et réessayez.",
            "プレビューエンジンを開始できませんでした。アプリを再インストールして再試行してください。",
            "미리보기 엔진을 시작할 수 없습니다. 앱을 다시 설치한 후 다시 시도하십시오.",
            "Не удалось запустить модуль предпросмотра. Переустановите приложение и повторите попытку."
        ],
        ["A smooth preview could not be created. Still-frame preview will be used."] = [
            "无法创建流畅预览，将改用静态帧预览。",
            "無法建立流暢預覽，將改用靜態影格預覽。",
            "No se pudo crear una vista previa fluida. Se usará la vista de fotogramas.",
            "Não foi possível criar uma prévia fluida. Será usada a prévia por quadros.",
            "Eine flüssige Vorschau konnte nicht erstellt werden. Die Einzelbildvorschau wird verwendet.",
            "Impossible de créer un aperçu fluide. L’aperçu image par image sera utilisé.",
            "スムーズなプレビューを作成できないため、静止フレーム表示を使用します。",
            "부드러운 미리보기를 만들 수 없어 정지 프레임 미리보기를 사용합니다.",
            "Не удалось создать плавный предпросмотр. Будет использован просмотр отдельных кадров."
        ],
        ["A preview frame could not be created."] = [
            "无法创建预览帧。",
            "無法建立預覽影格。",
            "No se pudo crear un fotograma de vista previa.",
            "Não foi possível criar um quadro de prévia.",
            "Ein Vorschaubild konnte nicht erstellt werden.",
            "Impossible de créer une image d’aperçu.",
            "プレビューフレームを作成できませんでした。",
            "미리보기 프레임을 만들 수 없습니다.",
            "Не удалось создать кадр предпросмотра."
        ],
        ["Preview playback could not start. A still-frame preview is available."] = [
            "无法开始预览播放，可以使用静态帧预览。",
            "無法開始預覽播放，可使用靜態影格預覽。",
            "No se pudo iniciar la reproducción. Está disponible la vista por fotogramas.",
            "Não foi possível iniciar a reprodução. A prévia por quadros está disponível.",
            "Die Vorschauwiedergabe konnte nicht starten. Eine Einzelbildvorschau ist verfügbar.",
            "La lecture de l’aperçu n’a pas pu démarrer. Un aperçu image par image est disponible.",
            "プレビュー再生を開始できません。静止フレーム表示を利用できます。",
            "미리보기 재생을 시작할 수 없습니다. 정지 프레임 미리보기를 사용할 수 있습니다.",
            "Не удалось запустить воспроизведение. Доступен просмотр отдельных кадров."
        ],
        ["The bundled online video component failed its integrity check. Reinstall the application."] = [
            "内置在线视频组件未通过完整性检查。请重新安装应用。",
            "內建線上影片元件未通過完整性檢查。請重新安裝應用程式。",
            "El componente de vídeo en línea no superó la comprobación de integridad. Reinstale la aplicación.",
            "O componente de vídeo online falhou na verificação de integridade. Reinstale o aplicativo.",
            "Die integrierte Onlinevideo-Komponente hat die Integritätsprüfung nicht bestanden. Installieren Sie die Anwendung neu.",
            "Le composant vidéo en ligne intégré a échoué au contrôle d’intégrité. Réinstallez l’application.",
            "内蔵オンライン動画コンポーネントの整合性確認に失敗しました。アプリを再インストールしてください。",
            "내장 온라인 비디오 구성 요소의 무결성 검사에 실패했습니다. 앱을 다시 설치하십시오.",
            "Встроенный компонент онлайн-видео не прошёл проверку целостности. Переустановите приложение."
        ],
        ["Only complete http:// or https:// media addresses are supported."] = [
            "仅支持完整的 http:// 或 https:// 媒体地址。",
            "僅支援完整的 http:// 或 https:// 媒體網址。",
            "Solo se admiten direcciones multimedia http:// o https:// completas.",
            "Somente endereços de mídia http:// ou https:// completos são aceitos.",
            "Es werden nur vollständige http://- oder https://Medienadressen unterstützt.",
            "Seules les adresses multimédias http:// ou https:// complètes sont prises en charge.",
            "完全な http:// または https:// のメディアアドレスのみ対応しています。",
            "완전한 http:// 또는 https:// 미디어 주소만 지원됩니다.",
            "Поддерживаются только полные адреса медиа http:// или https://."
        ],
        ["The online video component is missing. Reinstall the full application package."] = [
            "缺少在线视频组件。请重新安装完整应用包。",
            "缺少線上影片元件。請重新安裝完整應用程式套件。",
            "Falta el componente de vídeo en línea. Reinstale el paquete completo.",
            "O componente de vídeo online está ausente. Reinstale o pacote completo.",
            "Die Onlinevideo-Komponente fehlt. Installieren Sie das vollständige Anwendungspaket neu.",
            "Le composant vidéo en ligne est absent. Réinstallez le paquet complet.",
            "オンライン動画コンポーネントがありません。完全なアプリパッケージを再インストールしてください。",
            "온라인 비디오 구성 요소가 없습니다. 전체 앱 패키지를 다시 설치하십시오.",
            "Компонент онлайн-видео отсутствует. Переустановите полный пакет приложения."
        ],
        ["The online video component could not be started."] = [
            "无法启动在线视频组件。",
            "無法啟動線上影片元件。",
            "No se pudo iniciar el componente de vídeo en línea.",
            "Não foi possível iniciar o componente de vídeo online.",
            "Die Onlinevideo-Komponente konnte nicht gestartet werden.",
            "Impossible de démarrer le composant vidéo en ligne.",
            "オンライン動画コンポーネントを開始できませんでした。",
            "온라인 비디오 구성 요소를 시작할 수 없습니다.",
            "Не удалось запустить компонент онлайн-видео."
        ],
        ["The bundled script runtime failed its integrity check. Reinstall the application."] = [
            "内置脚本运行时未通过完整性检查。请重新安装应用。",
            "內建指令碼執行階段未通過完整性檢查。請重新安裝應用程式。",
            "El entorno de scripts no superó la comprobación de integridad. Reinstale la aplicación.",
            "O ambiente de scripts falhou na verificação de integridade. Reinstale o aplicativo.",
            "Die integrierte Skript-Laufzeit hat die Integritätsprüfung nicht bestanden. Installieren Sie die Anwendung neu.",
            "L’environnement de script intégré a échoué au contrôle d’intégrité. Réinstallez l’application.",
            "内蔵スクリプトランタイムの整合性確認に失敗しました。アプリを再インストールしてください。",
            "내장 스크립트 런타임의 무결성 검사에 실패했습니다. 앱을 다시 설치하십시오.",
            "Встроенная среда сценариев не прошла проверку целостности. Переустановите приложение."
        ],
        ["The online media could not be downloaded. Check the address, permissions, network and free disk space, then try again."] = [
            "无法下载在线媒体。请检查地址、权限、网络和可用磁盘空间后重试。",
            "無法下載線上媒體。請檢查網址、權限、網路和可用磁碟空間後再試。",
            "No se pudo descargar el contenido. Compruebe la dirección, los permisos, la red y el espacio libre e inténtelo de nuevo.",
            "Não foi possível baixar a mídia. Verifique o endereço, as permissões, a rede e o espaço livre e tente novamente.",
            "Das Onlinemedium konnte nicht heruntergeladen werden. Prüfen Sie Adresse, Berechtigungen, Netzwerk und freien Speicherplatz.",
            "Impossible de télécharger le média. Vérifiez l’adresse, les autorisations, le réseau et l’espace libre, puis réessayez.",
            "オンラインメディアをダウンロードできません。アドレス、権限、ネットワーク、空き容量を確認してください。",
            "온라인 미디어를 다운로드할 수 없습니다. 주소, 권한, 네트워크 및 여유 공간을 확인하십시오.",
            "Не удалось загрузить онлайн-медиа. Проверьте адрес, разрешения, сеть и свободное место, затем повторите попытку."
        ],
        ["Temporary download files remain at {0}."] = [
            "临时下载文件仍保留在 {0}。",
            "暫存下載檔案仍保留在 {0}。",
            "Quedan archivos temporales de descarga en {0}.",
            "Arquivos temporários de download permanecem em {0}.",
            "Temporäre Downloaddateien verbleiben unter {0}.",
            "Des fichiers temporaires restent dans {0}.",
            "一時ダウンロードファイルが {0} に残っています。",
            "임시 다운로드 파일이 {0}에 남아 있습니다.",
            "Временные файлы загрузки остались в {0}."
        ],
        ["Some temporary download files could not be removed because another program is using them.\n\nLocation: {0}\n\nYes: retry cleanup now\nNo: open the containing folder"] = [
            "部分临时下载文件正被其他程序使用，无法删除。\n\n位置：{0}\n\n是：立即重试清理\n否：打开所在文件夹",
            "部分暫存下載檔案正被其他程式使用，無法刪除。\n\n位置：{0}\n\n是：立即重試清理\n否：開啟所在資料夾",
            "No se pudieron quitar algunos archivos temporales porque otro programa los usa.\n\nUbicación: {0}\n\nSí: reintentar ahora\nNo: abrir la carpeta",
            "Alguns arquivos temporários estão em uso por outro programa.\n\nLocal: {0}\n\nSim: tentar limpar agora\nNão: abrir a pasta",
            "Einige temporäre Dateien werden von einem anderen Programm verwendet.\n\nOrt: {0}\n\nJa: jetzt erneut bereinigen\nNein: Ordner öffnen",
            "Certains fichiers temporaires sont utilisés par un autre programme.\n\nEmplacement : {0}\n\nOui : réessayer maintenant\nNon : ouvrir le dossier",
            "一時ファイルが別のプログラムで使用されているため削除できません。\n\n場所：{0}\n\nはい：今すぐ再試行\nいいえ：フォルダーを開く",
            "일부 임시 파일을 다른 프로그램에서 사용 중입니다.\n\n위치: {0}\n\n예: 지금 다시 정리\n아니요: 폴더 열기",
            "Некоторые временные файлы используются другой программой.\n\nРасположение: {0}\n\nДа: повторить очистку\nНет: открыть папку"
        ],
        ["Cleanup needs attention"] = [
            "需要处理清理问题",
            "需要處理清理問題",
            "La limpieza requiere atención",
            "A limpeza requer atenção",
            "Bereinigung erfordert Aufmerksamkeit",
            "La suppression requiert votre attention",
            "クリーンアップを確認してください",
            "정리 작업 확인 필요",
            "Требуется внимание к очистке"
        ],
        ["Cleanup is still pending. The application will retry it at the next start: {0}"] = [
            "清理仍待完成，应用将在下次启动时重试：{0}",
            "清理仍待完成，應用程式將於下次啟動時重試：{0}",
            "La limpieza sigue pendiente. La aplicación lo intentará al iniciarse: {0}",
            "A limpeza ainda está pendente. O aplicativo tentará na próxima inicialização: {0}",
            "Die Bereinigung steht noch aus. Beim nächsten Start wird sie erneut versucht: {0}",
            "La suppression est toujours en attente. L’application réessaiera au prochain démarrage : {0}",
            "クリーンアップは保留中です。次回起動時に再試行します：{0}",
            "정리가 아직 보류 중입니다. 다음 시작 시 다시 시도합니다: {0}",
            "Очистка ещё не завершена. Приложение повторит её при следующем запуске: {0}"
        ],
        ["Keep segments (in export order)"] = [
            "保留片段（按导出顺序）", "保留片段（依匯出順序）", "Segmentos a conservar (orden de exportación)",
            "Segmentos mantidos (ordem de exportação)", "Behaltene Segmente (Exportreihenfolge)",
            "Segments conservés (ordre d’exportation)", "保持する区間（書き出し順）",
            "유지할 구간(내보내기 순서)", "Сохраняемые фрагменты (порядок экспорта)"
        ],
        ["I = start  •  O = end  •  S = add range"] = [
            "I = 开始  •  O = 结束  •  S = 添加范围", "I = 開始  •  O = 結束  •  S = 新增範圍",
            "I = inicio  •  O = fin  •  S = añadir intervalo", "I = início  •  O = fim  •  S = adicionar intervalo",
            "I = Anfang  •  O = Ende  •  S = Bereich hinzufügen", "I = début  •  O = fin  •  S = ajouter la plage",
            "I = 開始  •  O = 終了  •  S = 範囲を追加", "I = 시작  •  O = 끝  •  S = 구간 추가",
            "I = начало  •  O = конец  •  S = добавить диапазон"
        ],
        ["Add range"] = [
            "添加范围", "新增範圍", "Añadir intervalo", "Adicionar intervalo", "Bereich hinzufügen",
            "Ajouter la plage", "範囲を追加", "구간 추가", "Добавить диапазон"
        ],
        ["Split at playhead"] = [
            "在播放头处分割", "在播放頭處分割", "Dividir en el cabezal", "Dividir no cursor",
            "Am Abspielkopf teilen", "Scinder à la tête de lecture", "再生位置で分割",
            "재생 헤드에서 분할", "Разделить по позиции"
        ],
        ["Keep inverse"] = [
            "保留反向区间", "保留反向區間", "Conservar lo inverso", "Manter o inverso",
            "Umkehrung behalten", "Conserver l’inverse", "反転範囲を保持", "반대 구간 유지",
            "Сохранить обратные интервалы"
        ],
        ["Delete"] = [
            "删除", "刪除", "Eliminar", "Excluir", "Löschen", "Supprimer", "削除", "삭제", "Удалить"
        ],
        ["Choose one range, or add multiple keep segments and export them separately or joined."] = [
            "选择一个范围，或添加多个保留片段并分别导出或合并导出。",
            "選擇一個範圍，或新增多個保留片段並分別或合併匯出。",
            "Elija un intervalo o añada varios segmentos para exportarlos por separado o unidos.",
            "Escolha um intervalo ou adicione vários segmentos para exportá-los separados ou unidos.",
            "Wählen Sie einen Bereich oder mehrere Segmente für getrennten oder verbundenen Export.",
            "Choisissez une plage ou plusieurs segments à exporter séparément ou assemblés.",
            "1 つの範囲、または複数の保持区間を選び、個別か結合して書き出します。",
            "한 구간 또는 여러 유지 구간을 선택하여 개별 또는 병합해 내보냅니다.",
            "Выберите один диапазон или несколько фрагментов для раздельного либо объединённого экспорта."
        ],
        ["Move the playhead inside the selected segment before splitting."] = [
            "分割前请将播放头移到所选片段内部。", "分割前請將播放頭移到所選片段內。",
            "Mueva el cabezal dentro del segmento antes de dividir.", "Mova o cursor para dentro do segmento antes de dividir.",
            "Setzen Sie den Abspielkopf vor dem Teilen in das ausgewählte Segment.",
            "Placez la tête de lecture dans le segment avant de le scinder.",
            "分割前に再生位置を選択区間の内側へ移動してください。",
            "분할 전에 재생 헤드를 선택 구간 안으로 이동하십시오.",
            "Перед разделением переместите позицию внутрь выбранного фрагмента."
        ],
        ["Split segment"] = [
            "分割片段", "分割片段", "Dividir segmento", "Dividir segmento", "Segment teilen",
            "Scinder le segment", "区間を分割", "구간 분할", "Разделить фрагмент"
        ],
        ["No segment list — the selected range will be exported"] = [
            "没有片段列表 — 将导出所选范围", "沒有片段清單 — 將匯出所選範圍",
            "Sin lista de segmentos: se exportará el intervalo seleccionado",
            "Sem lista de segmentos — o intervalo selecionado será exportado",
            "Keine Segmentliste — der gewählte Bereich wird exportiert",
            "Aucune liste — la plage sélectionnée sera exportée",
            "区間リストなし — 選択範囲を書き出します", "구간 목록 없음 — 선택한 범위를 내보냅니다",
            "Списка фрагментов нет — будет экспортирован выбранный диапазон"
        ],
        ["{0} keep segment(s) — {1} total"] = [
            "{0} 个保留片段 — 总计 {1}", "{0} 個保留片段 — 共 {1}", "{0} segmento(s) — {1} en total",
            "{0} segmento(s) — {1} no total", "{0} Segment(e) — insgesamt {1}",
            "{0} segment(s) — {1} au total", "保持区間 {0} 個 — 合計 {1}", "유지 구간 {0}개 — 총 {1}",
            "Фрагментов: {0} — всего {1}"
        ],
        ["One or more keep segments are outside the media duration."] = [
            "一个或多个保留片段超出了媒体时长。", "一個或多個保留片段超出媒體長度。",
            "Uno o más segmentos están fuera de la duración del archivo.", "Um ou mais segmentos estão fora da duração da mídia.",
            "Mindestens ein Segment liegt außerhalb der Mediendauer.", "Un ou plusieurs segments dépassent la durée du média.",
            "1 つ以上の保持区間がメディアの長さを超えています。", "하나 이상의 유지 구간이 미디어 길이를 벗어났습니다.",
            "Один или несколько фрагментов выходят за длительность медиа."
        ],
        ["segments"] = [
            "个片段", "個片段", "segmentos", "segmentos", "Segmente", "segments", "区間", "구간", "фрагм."
        ],
        ["Segment"] = [
            "片段", "片段", "Segmento", "Segmento", "Segment", "Segment", "区間", "구간", "Фрагмент"
        ],
        ["Add folder"] = [
            "添加文件夹", "新增資料夾", "Añadir carpeta", "Adicionar pasta", "Ordner hinzufügen",
            "Ajouter un dossier", "フォルダーを追加", "폴더 추가", "Добавить папку"
        ],
        ["Preserve compatible audio, subtitle and attachment tracks (strict)"] = [
            "严格保留兼容的音轨、字幕轨和附件", "嚴格保留相容的音軌、字幕軌與附件",
            "Conservar pistas compatibles de audio, subtítulos y adjuntos (estricto)",
            "Preservar faixas compatíveis de áudio, legendas e anexos (estrito)",
            "Kompatible Audio-, Untertitel- und Anhangspuren strikt beibehalten",
            "Conserver strictement les pistes audio, sous-titres et pièces jointes compatibles",
            "互換性のある音声・字幕・添付トラックを厳密に保持", "호환되는 오디오, 자막 및 첨부 트랙 엄격 보존",
            "Строго сохранять совместимые аудио, субтитры и вложения"
        ],
        ["Preserving every audio track requires each audible clip to have the same number of audio tracks."] = [
            "保留所有音轨要求每个有声片段具有相同数量的音轨。", "保留所有音軌需要每個有聲片段具有相同數量的音軌。",
            "Para conservar todas las pistas, cada clip con audio debe tener el mismo número de pistas.", "Para preservar todas as faixas, cada clipe com áudio deve ter o mesmo número de faixas.",
            "Zum Erhalt aller Audiospuren muss jeder hörbare Clip gleich viele Spuren besitzen.", "Pour conserver toutes les pistes audio, chaque clip sonore doit en avoir le même nombre.",
            "すべての音声トラックを保持するには、各クリップのトラック数が同じ必要があります。", "모든 오디오 트랙을 보존하려면 각 유성 클립의 트랙 수가 같아야 합니다.",
            "Для сохранения всех аудиодорожек их число должно совпадать во всех клипах со звуком."
        ],
        ["The selected audio format cannot contain multiple joined audio tracks. Turn off track preservation or choose an MKV video profile."] = [
            "所选音频格式无法包含多条合并音轨。请关闭轨道保留或选择 MKV 视频配置。",
            "所選音訊格式無法包含多條合併音軌。請關閉軌道保留或選擇 MKV 影片設定。",
            "El formato de audio elegido no admite varias pistas unidas. Desactive la conservación o elija MKV.",
            "O formato de áudio escolhido não aceita várias faixas unidas. Desative a preservação ou escolha MKV.",
            "Das gewählte Audioformat kann nicht mehrere verbundene Spuren enthalten. Deaktivieren Sie den Spurerhalt oder wählen Sie MKV.",
            "Le format audio choisi ne peut pas contenir plusieurs pistes assemblées. Désactivez leur conservation ou choisissez MKV.",
            "選択した音声形式には複数の結合トラックを格納できません。保持を無効にするか MKV を選択してください。",
            "선택한 오디오 형식은 여러 병합 트랙을 담을 수 없습니다. 트랙 보존을 끄거나 MKV를 선택하세요.",
            "Выбранный аудиоформат не поддерживает несколько объединённых дорожек. Отключите сохранение или выберите MKV."
        ],
        ["Encoded join cannot safely merge chapter timelines in this build. Remove chapters or turn off strict track preservation after reviewing the result."] = [
            "此版本的编码合并无法安全合并章节时间线。请移除章节，或在确认结果后关闭严格轨道保留。",
            "此版本的編碼合併無法安全合併章節時間軸。請移除章節，或確認結果後關閉嚴格軌道保留。",
            "Esta versión no puede unir con seguridad las líneas de capítulos. Quite los capítulos o desactive la conservación estricta tras revisar el resultado.",
            "Esta versão não pode unir com segurança as linhas de capítulos. Remova os capítulos ou desative a preservação estrita após revisar o resultado.",
            "Kapitel-Zeitleisten können in dieser Version nicht sicher verbunden werden. Entfernen Sie Kapitel oder deaktivieren Sie nach Prüfung den strikten Spurerhalt.",
            "Cette version ne peut pas fusionner sûrement les chapitres. Supprimez-les ou désactivez la conservation stricte après vérification.",
            "このバージョンではチャプターを安全に結合できません。削除するか、結果確認後に厳密な保持を無効にしてください。",
            "이 버전은 챕터 타임라인을 안전하게 병합할 수 없습니다. 챕터를 제거하거나 결과 확인 후 엄격한 보존을 끄세요.",
            "Эта версия не может безопасно объединять главы. Удалите их либо после проверки отключите строгое сохранение."
        ],
        ["Preserving subtitles requires every clip to have the same subtitle-track layout."] = [
            "保留字幕要求每个片段具有相同的字幕轨布局。", "保留字幕需要每個片段具有相同的字幕軌配置。",
            "Para conservar subtítulos, todos los clips deben tener la misma disposición de pistas.", "Para preservar legendas, todos os clipes devem ter o mesmo layout de faixas.",
            "Zum Erhalt der Untertitel müssen alle Clips dieselbe Untertitelspur-Anordnung besitzen.", "Pour conserver les sous-titres, tous les clips doivent avoir la même disposition de pistes.",
            "字幕を保持するには、全クリップの字幕トラック構成が同じ必要があります。", "자막을 보존하려면 모든 클립의 자막 트랙 구성이 같아야 합니다.",
            "Для сохранения субтитров схема дорожек должна совпадать во всех клипах."
        ],
        ["Preserving attachments requires every clip to have the same attachment-track layout."] = [
            "保留附件要求每个片段具有相同的附件轨布局。", "保留附件需要每個片段具有相同的附件軌配置。",
            "Para conservar adjuntos, todos los clips deben tener la misma disposición.", "Para preservar anexos, todos os clipes devem ter o mesmo layout.",
            "Zum Erhalt der Anhänge müssen alle Clips dieselbe Anhangsspur-Anordnung besitzen.", "Pour conserver les pièces jointes, tous les clips doivent avoir la même disposition.",
            "添付を保持するには、全クリップの添付トラック構成が同じ必要があります。", "첨부를 보존하려면 모든 클립의 첨부 트랙 구성이 같아야 합니다.",
            "Для сохранения вложений их схема должна совпадать во всех клипах."
        ],
        ["The selected output format cannot preserve joined subtitle tracks. Choose MKV or turn off strict track preservation."] = [
            "所选输出格式无法保留合并后的字幕轨。请选择 MKV 或关闭严格轨道保留。",
            "所選輸出格式無法保留合併後的字幕軌。請選擇 MKV 或關閉嚴格軌道保留。",
            "El formato elegido no puede conservar subtítulos unidos. Elija MKV o desactive la conservación estricta.",
            "O formato escolhido não pode preservar legendas unidas. Escolha MKV ou desative a preservação estrita.",
            "Das gewählte Format kann verbundene Untertitelspuren nicht erhalten. Wählen Sie MKV oder deaktivieren Sie den strikten Spurerhalt.",
            "Le format choisi ne peut pas conserver les sous-titres assemblés. Choisissez MKV ou désactivez la conservation stricte.",
            "選択形式では結合字幕を保持できません。MKV を選ぶか厳密な保持を無効にしてください。",
            "선택한 형식은 병합 자막을 보존할 수 없습니다. MKV를 선택하거나 엄격한 보존을 끄세요.",
            "Выбранный формат не сохраняет объединённые субтитры. Выберите MKV или отключите строгое сохранение."
        ],
        ["Only MKV can preserve joined attachment tracks in this build."] = [
            "此版本仅 MKV 可以保留合并后的附件轨。", "此版本僅 MKV 可保留合併後的附件軌。",
            "En esta versión solo MKV conserva adjuntos unidos.", "Nesta versão apenas MKV preserva anexos unidos.",
            "In dieser Version kann nur MKV verbundene Anhänge erhalten.", "Dans cette version, seul MKV conserve les pièces jointes assemblées.",
            "このバージョンで結合添付を保持できるのは MKV のみです。", "이 버전에서 병합 첨부를 보존할 수 있는 형식은 MKV뿐입니다.",
            "В этой версии объединённые вложения сохраняет только MKV."
        ],
        ["Lossless join cannot safely merge chapter timelines in this build. Remove chapters or use an encoded output after reviewing the result."] = [
            "此版本的无损合并无法安全合并章节时间线。请移除章节，或在确认结果后使用编码输出。",
            "此版本的無損合併無法安全合併章節時間軸。請移除章節，或確認結果後使用編碼輸出。",
            "La unión sin pérdidas no puede combinar capítulos con seguridad. Quítelos o use salida codificada tras revisar el resultado.",
            "A união sem perdas não pode combinar capítulos com segurança. Remova-os ou use saída codificada após revisar o resultado.",
            "Die verlustfreie Verbindung kann Kapitel nicht sicher zusammenführen. Entfernen Sie sie oder nutzen Sie nach Prüfung eine kodierte Ausgabe.",
            "L’assemblage sans perte ne peut pas fusionner sûrement les chapitres. Supprimez-les ou utilisez une sortie encodée après vérification.",
            "無劣化結合ではチャプターを安全に統合できません。削除するか、結果確認後にエンコード出力を使ってください。",
            "무손실 병합은 챕터를 안전하게 합칠 수 없습니다. 제거하거나 결과 확인 후 인코딩 출력을 사용하세요.",
            "Объединение без потерь не может безопасно слить главы. Удалите их или после проверки используйте кодирование."
        ],
        ["The output failed the timestamp-continuity check and was not finalized."] = [
            "输出未通过时间戳连续性检查，因此未生成最终文件。", "輸出未通過時間戳連續性檢查，因此未建立最終檔案。",
            "La salida no superó la comprobación de continuidad temporal y no se finalizó.", "A saída falhou na verificação de continuidade de tempo e não foi finalizada.",
            "Die Ausgabe hat die Zeitstempelprüfung nicht bestanden und wurde nicht abgeschlossen.", "La sortie a échoué au contrôle de continuité temporelle et n’a pas été finalisée.",
            "タイムスタンプ連続性の検査に失敗したため、出力を確定しませんでした。", "타임스탬프 연속성 검사에 실패하여 출력을 완료하지 않았습니다.",
            "Вывод не прошёл проверку непрерывности меток времени и не был завершён."
        ],
        ["The completed output could not be verified and was not finalized."] = [
            "无法验证已生成的输出，因此未生成最终文件。", "無法驗證已建立的輸出，因此未建立最終檔案。",
            "No se pudo verificar la salida y no se finalizó.", "Não foi possível verificar a saída e ela não foi finalizada.",
            "Die erzeugte Ausgabe konnte nicht geprüft werden und wurde nicht abgeschlossen.", "La sortie créée n’a pas pu être vérifiée et n’a pas été finalisée.",
            "生成した出力を検証できないため確定しませんでした。", "생성된 출력을 검증할 수 없어 완료하지 않았습니다.",
            "Созданный вывод не удалось проверить, поэтому он не был завершён."
        ],
        ["The output track manifest did not match the requested preservation policy. Expected {0}; created {1}."] = [
            "输出轨道清单与请求的保留策略不符。预期 {0}；实际 {1}。",
            "輸出軌道清單與要求的保留策略不符。預期 {0}；實際 {1}。",
            "Las pistas de salida no coinciden con la política solicitada. Se esperaba {0}; se creó {1}.",
            "As faixas de saída não correspondem à política solicitada. Esperado {0}; criado {1}.",
            "Die Ausgabespuren entsprechen nicht der gewünschten Richtlinie. Erwartet {0}; erstellt {1}.",
            "Les pistes de sortie ne correspondent pas à la politique demandée. Attendu {0} ; créé {1}.",
            "出力トラックが指定の保持方針と一致しません。期待 {0}、実際 {1}。",
            "출력 트랙이 요청한 보존 정책과 일치하지 않습니다. 예상 {0}, 생성 {1}.",
            "Дорожки вывода не соответствуют политике сохранения. Ожидалось {0}; создано {1}."
        ],
        ["A partial output file could not be removed because another program is using it.\n\nLocation: {0}\n\nYes: retry cleanup now\nNo: open the containing folder"] = [
            "不完整的输出文件正被其他程序使用，无法删除。\n\n位置：{0}\n\n是：立即重试清理\n否：打开所在文件夹",
            "不完整的輸出檔案正被其他程式使用，無法刪除。\n\n位置：{0}\n\n是：立即重試清理\n否：開啟所在資料夾",
            "Otro programa usa la salida parcial y no se pudo quitar.\n\nUbicación: {0}\n\nSí: reintentar ahora\nNo: abrir la carpeta",
            "Outro programa está usando a saída parcial.\n\nLocal: {0}\n\nSim: tentar novamente\nNão: abrir a pasta",
            "Die Teilausgabe wird von einem anderen Programm verwendet.\n\nOrt: {0}\n\nJa: erneut versuchen\nNein: Ordner öffnen",
            "La sortie partielle est utilisée par un autre programme.\n\nEmplacement : {0}\n\nOui : réessayer\nNon : ouvrir le dossier",
            "部分出力が別のプログラムで使用中です。\n\n場所：{0}\n\nはい：再試行\nいいえ：フォルダーを開く",
            "부분 출력을 다른 프로그램에서 사용 중입니다.\n\n위치: {0}\n\n예: 다시 시도\n아니요: 폴더 열기",
            "Частичный файл используется другой программой.\n\nРасположение: {0}\n\nДа: повторить\nНет: открыть папку"
        ],
        ["Cleanup is still pending at {0}. Close programs using the file, then retry or remove it manually."] = [
            "清理仍在 {0} 待处理。请关闭占用该文件的程序，然后重试或手动删除。",
            "清理仍在 {0} 待處理。請關閉使用該檔案的程式，然後重試或手動刪除。",
            "La limpieza sigue pendiente en {0}. Cierre los programas que usan el archivo y vuelva a intentarlo o elimínelo manualmente.",
            "A limpeza ainda está pendente em {0}. Feche os programas que usam o arquivo e tente novamente ou remova-o manualmente.",
            "Die Bereinigung steht unter {0} noch aus. Schließen Sie Programme, die die Datei verwenden, und versuchen Sie es erneut oder löschen Sie sie manuell.",
            "La suppression est toujours en attente dans {0}. Fermez les programmes utilisant le fichier, puis réessayez ou supprimez-le manuellement.",
            "{0} のクリーンアップは保留中です。使用中のプログラムを閉じ、再試行するか手動で削除してください。",
            "{0}의 정리가 보류 중입니다. 파일을 사용하는 프로그램을 닫고 다시 시도하거나 수동으로 삭제하세요.",
            "Очистка в {0} ещё не завершена. Закройте использующие файл программы и повторите попытку либо удалите его вручную."
        ]
    };

    /// <summary>
    /// Copies every row into the caller's nested dictionary, outer key a language code, inner key
    /// the English string. It returns nothing and changes the passed dictionaries directly.
    /// Languages the caller has no inner dictionary for are skipped, and the caller's outer
    /// dictionary is never given new language entries. Calling it twice gives the same result as
    /// calling it once, because each write overwrites the same key with the same value.
    /// </summary>
    public static void Merge(
        Dictionary<string, Dictionary<string, string>> translations)
    {
        // Each row is handled completely, checked and then written to every available language,
        // before the next row is read. If a row with the wrong length is reached partway through,
        // rows visited earlier have already been written into the caller's dictionaries when the
        // exception leaves this method.
        foreach (var (key, values) in Rows)
        {
            // Guards the positional mapping. A row with eight entries would otherwise shift
            // nothing visibly but throw an index error at i = 8. A row with ten would silently
            // drop its last entry. The check turns both cases into one clear failure that names
            // the offending English key.
            if (values.Length != Codes.Length)
            {
                // The message carries the row's English key so the malformed entry can be found in
                // the table above. The exception is not caught here and reaches the caller of
                // Merge.
                throw new InvalidOperationException(
                    $"Translation row '{key}' has the wrong language count.");
            }

            // Walks the code list by index so values[i] is always the translation for Codes[i].
            // For example, for the "Delete" row, i = 6 reads Codes[6] = "ja" and writes values[6]
            // = "削除" into the Japanese dictionary under the key "Delete".
            for (var i = 0; i < Codes.Length; i++)
            {
                // TryGetValue avoids both an exception and the creation of a new language entry
                // when the caller has no dictionary for a code. When the inner dictionary exists,
                // indexer assignment adds the key or overwrites whatever translation was already
                // stored for it, so these built-in strings take precedence over earlier entries
                // with the same key. A null outer dictionary fails here with a
                // NullReferenceException on the first row's first code, since nothing checks it
                // beforehand.
                if (translations.TryGetValue(Codes[i], out var dictionary))
                    dictionary[key] = values[i];
            }
        }
    }
}
