/*
 * Registers the mod's player-facing text in English and Spanish with Jotunn's localization
 * manager. A local helper adds each key to two parallel dictionaries at once, so both languages
 * always hold the same key set. Once every entry is added, the English table and then the Spanish
 * table are handed to the manager's custom localization.
 */
namespace TorviTor;

using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

internal static class CompanionLocalization
{
    /// <summary>
    /// Each call builds fresh local dictionaries, so a duplicate key can only arise within a single
    /// call's list.
    /// </summary>
    internal static void Register()
    {
        Dictionary<string, string> spanish = new();
        Dictionary<string, string> english = new();
        // Writes one key to both tables. Dictionary.Add throws ArgumentException on a repeated
        // key, so a key added twice aborts Register before any translation reaches Jotunn. Keys
        // must therefore be unique across the whole list.
        void Add(string key, string es, string en)
        {
            spanish.Add(key, es);
            english.Add(key, en);
        }

        // Keys are written here without a $, while text that uses them refers to them with a $
        // prefix, as in $saga_sacrifice, which Localization.instance.Localize resolves.
        Add("saga_mount_order_timeout", "La montura no confirmó la orden. Espera un momento antes de repetirla.", "Your mount did not confirm the order. Wait a moment before trying again.");
        Add("saga_mount_disabled", "Las funciones de monturas están desactivadas.", "Mount features are disabled.");
        Add("saga_mount_contact_failed", "No se pudo contactar con la montura. Acércate o vuelve a intentarlo.", "Your mount could not be reached. Move closer or try again.");
        Add("saga_mount_equip_horn", "Equipa el Cuerno de llamada para invocar a tu montura.", "Equip the Calling Horn to summon your mount.");
        Add("saga_mount_wait", "Espera un momento entre llamadas.", "Wait a moment before calling again.");
        Add("saga_mount_order_pending", "Tu montura ya tiene una orden pendiente.", "Your mount already has an order pending.");
        // saga_mount_whistle_far and saga_mount_call_far carry the same text in both languages.
        // They are still separate keys, so editing one leaves the other unchanged.
        Add("saga_mount_whistle_far", "El silbido se pierde en la distancia. Toca el cuerno.", "Your whistle fades into the distance. Sound the horn.");
        Add("saga_mount_horn_cooldown", "El cuerno necesita descansar antes de otra invocación.", "The Calling Horn needs time to recover.");
        Add("saga_mount_unavailable", "Tu última montura ya no está disponible.", "Your last mount is no longer available.");
        Add("saga_mount_unresponsive", "Tu montura no tiene vida disponible para recibir órdenes.", "Your mount is no longer alive to receive orders.");
        Add("saga_mount_released", "Esa montura pertenece a otro jugador o fue liberada.", "This mount belongs to another player or has been released.");
        Add("saga_mount_needs_saddle", "Tu montura necesita estar domesticada y tener una silla.", "Your mount must be tamed and saddled.");
        Add("saga_mount_has_rider", "La montura está ocupada por un jinete.", "Someone is riding this mount.");
        Add("saga_mount_unsafe_landing", "No hay espacio seguro cerca para traer a tu montura.", "There is no safe spot nearby for your mount.");
        Add("saga_mount_horn_arrival", "Sonó el cuerno y tu montura está a tu lado.", "The horn has sounded. Your mount is at your side.");
        Add("saga_mount_confirmed", "Orden de montura confirmada.", "Mount order confirmed.");
        Add("saga_mount_order_unavailable", "La montura dejó de estar disponible para esta orden.", "Your mount is no longer available for this order.");
        Add("saga_mount_still_ridden", "La montura sigue ocupada por un jinete.", "Someone is still riding this mount.");
        // Two near-identical variants, one speaking of "your" mount and one of "this area", kept
        // under separate keys.
        Add("saga_mount_unloaded", "Tu montura no está cargada. Acércate o usa el cuerno.", "Your mount is outside the loaded area. Move closer or use the horn.");
        Add("saga_mount_unloaded_here", "La montura no está cargada aquí. Acércate o usa el cuerno.", "Your mount is outside this area. Move closer or use the horn.");
        Add("saga_mount_travel_failed", "La montura no puede trasladarse en este momento.", "Your mount cannot travel right now.");
        Add("saga_mount_call_far", "El silbido se pierde en la distancia. Toca el cuerno.", "Your whistle fades into the distance. Sound the horn.");
        Add("saga_mount_already_coming", "Tu montura ya está en camino.", "Your mount is already on its way.");
        Add("saga_mount_coming", "Tu montura oyó el silbido. Ya viene.", "Your mount heard your whistle. It is on its way.");
        Add("saga_mount_call_failed", "La montura no puede acudir en este momento.", "Your mount cannot answer the call right now.");
        Add("saga_mount_missing", "Montura no disponible.", "Mount unavailable.");
        Add("saga_mount_unregistered", "No hay una última montura registrada en este mundo.", "You have no last mount registered in this world.");
        Add("saga_mount_register_wait", "El registro de monturas todavía no está disponible.", "The mount registry is not ready yet.");
        Add("saga_mount_unbound", "Tu última montura ya no está vinculada a ti.", "Your last mount is no longer bonded to you.");
        Add("saga_mount_dead", "Tu última montura ha muerto.", "Your last mount has died.");
        Add("saga_mount_search", "Buscando a tu última montura. Inténtalo de nuevo en unos segundos.", "Looking for your last mount. Try again in a few seconds.");
        Add("saga_mount_missing_world", "La última montura no está disponible en este mundo.", "Your last mount is unavailable in this world.");
        Add("saga_mount_last_needs_saddle", "Tu última montura necesita estar domesticada y llevar silla.", "Your last mount must be tamed and saddled.");
        // Saddlebag messages, which are grouped under the cargo and saddle prefixes rather than
        // the mount prefix.
        Add("saga_cargo_busy", "Cierra las alforjas antes de llamar o trasladar la montura.", "Close the saddlebags before calling or moving your mount.");
        Add("saga_cargo_restricted", "Las alforjas contienen objetos no teletransportables. Retíralos antes de usar el cuerno.", "Remove the items that cannot pass through portals from the saddlebags before using the horn.");
        Add("saga_cargo_unverified", "La carga sigue en tu montura. No se pudo verificar el contenido de las alforjas.", "The cargo is still on your mount. Its contents could not be verified.");
        Add("saga_mount_ride_unconfirmed", "No se confirmó la monta. Vuelve a intentarlo.", "Mounting was not confirmed. Try again.");
        Add("saga_mount_other_owner", "Esta montura pertenece a otro jugador.", "This mount belongs to another player.");
        Add("saga_saddle_empty", "Vacía y cierra las alforjas antes de retirar la silla.", "Empty and close the saddlebags before removing the saddle.");
        Add("saga_saddle_close", "Cierra las alforjas antes de montar.", "Close the saddlebags before mounting.");
        Add("saga_mount_other_order", "La montura está recibiendo otra orden.", "This mount is receiving another order.");
        Add("saga_mount_busy", "La montura está ocupada.", "This mount is busy.");
        Add("saga_mount_ride_failed", "No se pudo usar la montura. Inténtalo de nuevo.", "You could not mount up. Try again.");
        Add("saga_saddle_removed", "Silla retirada. La montura queda libre de vínculo.", "Saddle removed. The mount is no longer bonded.");
        Add("saga_saddle_dismount", "Debes ser el dueño y desmontar para abrir las alforjas.", "Only the owner can open the saddlebags, after dismounting.");
        Add("saga_saddle_unavailable", "No se pueden abrir estas alforjas.", "These saddlebags cannot be opened.");
        Add("saga_saddle_overflow", "Retira los objetos sobrantes y cierra las alforjas para poder depositar de nuevo.", "Remove the excess items and close the saddlebags before depositing more.");
        // Announces which bone summon the next call will produce.
        Add("saga_next_archer", "A tu llamada acudirá un arquero de hueso.", "A bone archer will answer your call.");
        Add("saga_next_sword", "A tu llamada acudirá un espadachín de hueso.", "A bone swordsman will answer your call.");
        // Troll rite messages, where the name Trollstav is kept unchanged in both languages.
        Add("saga_troll_unconfirmed", "Aún no llega respuesta de las cenizas. Repite la llamada.", "No answer has come from the ashes. Call again.");
        Add("saga_troll_capacity", "El guardián de ceniza exige más plazas de las que concede este mundo.", "The ash guardian demands more summon slots than this world allows.");
        Add("saga_troll_pending", "Ya llamaste al trol. Deja que concluya el rito.", "You have called the troll. Let the rite run its course.");
        Add("saga_troll_save_failed", "El pacto con el trol no quedó escrito. Repite el rito.", "The pact with the troll went unrecorded. Perform the rite again.");
        Add("saga_troll_wait_rules", "El Trollstav aguarda las leyes de este mundo.", "The Trollstav awaits the laws of this world.");
        Add("saga_troll_registry", "Aún se lee el registro de los guardianes. Aguarda un instante.", "The roll of guardians is still being read. Wait a moment.");
        Add("saga_troll_existing", "El pacto te concede un solo guardián de ceniza. El tuyo aún vive.", "The pact grants you a single ash guardian. Yours still lives.");
        Add("saga_troll_cooldown", "Tu sangre aún paga el precio del rito.", "Your blood still pays the price of the rite.");
        Add("saga_troll_staff_cooldown", "Aún arden las runas de este Trollstav.", "The runes of this Trollstav still burn.");
        // saga_saddle_recovered reads as the start of a sentence, so the Spanish and English text
        // only make sense when something follows it.
        Add("saga_saddle_recovered", "Silla recuperada de", "Saddle recovered from");
        Add("saga_mount_generic", "Montura", "Mount");
        // These entries start in lowercase with no subject. Each reads as the rest of a sentence
        // that follows a creature's name.
        Add("saga_mount_dead_recovered", "ha caído. Llevas su silla contigo.", "has fallen. You carry the saddle now.");
        Add("saga_mount_dead_pending", "ha caído. Haz sitio para recibir su silla.", "has fallen. Make room to receive the saddle.");
        Add("saga_mount_arrived", "ha llegado. Aquí montará guardia.", "has arrived and will stand guard here.");
        Add("saga_mount_rescued", "ha vuelto a tu lado. Aquí montará guardia.", "has returned to your side and will stand guard here.");
        Add("saga_mount_stuck", "no encuentra un lugar seguro cerca de ti.", "cannot find a safe spot near you.");
        // The portal texts begin with no number, so a count must come before them. Singular and
        // plural are separate keys rather than one pluralized form.
        Add("saga_portal_one", "compañero aún no da señal tras el cruce. Busca su marca en el mapa.", "companion has sent no word after the crossing. Seek its mark on the map.");
        Add("saga_portal_many", "compañeros aún no dan señal tras el cruce. Busca sus marcas en el mapa.", "companions have sent no word after the crossing. Seek their marks on the map.");
        Add("saga_blessing", "Fenrir bendice a tus compañeros.", "Fenrir blesses your companions.");
        // The label appended to the owner's hover text through $saga_sacrifice in the sacrifice
        // hint.
        Add("saga_sacrifice", "Sacrificar", "Sacrifice");
        Add("saga_wolf_pet_follow", "Acariciar y seguirme", "Pet and follow");
        Add("saga_wolf_pet_stay", "Acariciar y guardar aquí", "Pet and guard here");
        // Also subject-less continuations that follow a wolf's name.
        Add("saga_wolf_now_follows", "seguirá tus huellas.", "will follow in your footsteps.");
        Add("saga_wolf_now_guards", "velará por estas tierras.", "will watch over these lands.");
        Add("saga_wolf_command_unavailable", "Ese lobo no está disponible o sigue a otro jugador.", "That wolf is unavailable or is following another player.");
        Add("saga_wolf_command_pup", "Las crías adoptan su hogar al crecer. Solo los lobos adultos reciben órdenes.", "Pups claim their home when they grow up. Only adult wolves take orders.");
        Add("saga_wolf_follow_distance", "Acércate al lobo para pedirle que te siga.", "Move closer to ask the wolf to follow you.");
        Add("saga_wolf_orders_pending", "Hay demasiadas órdenes pendientes. Espera un momento.", "Too many orders are pending. Wait a moment.");
        Add("saga_wolf_order_timeout", "El lobo no confirmó la orden. Repítela cuando esté cerca.", "The wolf did not confirm the order. Try again when it is nearby.");
        Add("saga_wolf_order_rejected", "El lobo rechazó la orden. Comprueba la distancia, a quién sigue y si acaba de recibir otra orden.", "The wolf refused the order. Check its distance, who it follows, and whether it just received another order.");
        Add("saga_escort_aim", "Apunta a un enemigo al alcance de la orden.", "Aim at an enemy within command range.");
        Add("saga_escort_none", "Ninguno de tus escoltas está al alcance de la orden.", "None of your escorts are within command range.");
        Add("saga_escort_sent_one", "Orden enviada a un escolta.", "Order sent to one escort.");
        // $1 is a positional placeholder for the escort count, and the single-escort case has its
        // own key so this form is not used for one.
        Add("saga_escort_sent_many", "Orden enviada a $1 escoltas.", "Order sent to $1 escorts.");
        // $1, $2 and $3 stand for followers, guardians and pups in that order, and both languages
        // must keep that order.
        Add("saga_diag_saved", "Seguidores propios: $1. Guardianes: $2. Crías: $3. Lectura guardada en el registro.", "Your followers: $1. Guardians: $2. Pups: $3. Reading saved to the log.");

        CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
        string language = "English";
        // AddTranslation takes the language name by ref, so a variable is needed instead of a
        // literal, and it is reassigned between the two calls.
        loc.AddTranslation(ref language, english);
        language = "Spanish";
        loc.AddTranslation(ref language, spanish);
    }
}
