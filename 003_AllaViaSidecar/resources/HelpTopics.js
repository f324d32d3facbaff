window.allaviaHelpTopics = [
  ["Practise in the Sample Shop", [
    "The Sample Shop is a practice database with example gages, calibrations and files. Open it from the database menu to try AllaVia without a license; your own shop database is not changed.",
    "Practice edits are allowed in the Sample Shop. Passwords and access settings cannot be changed there: open your shop database to set up its users.",
    "Reset the Sample Shop to start again from the original examples, or leave it to return to the database you had open before."
  ]],
  ["Add or change a gage", [
    "Open the gage register and choose New gage. Enter the gage number, description, type and location, then Save. AllaVia can suggest the next gage number from the numbering pattern in Settings.",
    "To change a gage, open its record, edit the details and Save. Each save keeps the earlier revision in history.",
    "Pick-list terms such as types and locations can be renamed or retired from the pick-list settings. A retired term stays on the records that already use it."
  ]],
  ["Save work versus complete a calibration", [
    "Start a calibration from the gage record. Save progress keeps the in-progress calibration with its readings and files so you can continue later; it does not post a result or change the due date.",
    "Complete when the work is finished: choose Pass or Fail and record who performed the work (a person or a service provider). Completion review shows the next due date before anything is posted.",
    "Corrections to a completed calibration are saved from its record with a reason. A Manager must approve corrections to completed details, readings or files, and the earlier revision remains in history."
  ]],
  ["Failed gages and calibrations", [
    "Completing a calibration as Fail places the gage on a failure hold, such as Out of Tolerance, so it is not shown as available for use.",
    "Review the failed calibration and record what was done with the gage. Use verification release when a checked gage may return to service; in a controlled shop a Manager approves the release.",
    "The failure report lists the failed calibration with its readings and files for follow-up with the people who used the gage."
  ]],
  ["Due list and reminders", [
    "The due board groups gages by when their next calibration is due: overdue, within the gage's grace period, and due soon. Gages whose status keeps them out of due lists are not shown.",
    "Print the overdue list as a PDF from the due board.",
    "Due reminders send the due list by e-mail through your shop's mail server. Preview the message first, then enable reminders; they can be disabled at any time."
  ]],
  ["Back up and restore the shop database", [
    "Back up now writes a verified copy of the open shop database to the backup destination you choose, or to the automatic backup's destination when one is set.",
    "Automatic backup runs daily at the chosen time while this Windows user is logged on, and a missed run catches up later. By default the newest 14 verified copies are kept; choose Keep all to keep every copy.",
    "A backup on the same drive as the shop database does not protect against losing that drive. To restore, choose the backup file, preview what it holds, then choose where to restore it."
  ]],
  ["Import gages from a spreadsheet", [
    "Choose the spreadsheet and the sheet, mark the header rows, then map each column to a gage field. Columns you do not need can be ignored.",
    "Save the mapping to reuse it with the next spreadsheet of the same layout. Local AI, when it is on, can suggest mappings for the columns you have not mapped yet; review each suggestion.",
    "Review the import before committing it. Rows with problems are listed so you can fix them or leave them out. Committing the import into your shop needs a license."
  ]],
  ["Local AI help and certificate suggestions", [
    "Local AI is optional and runs only on this PC. Install its files from Help, then turn it on. It can be turned off at any time.",
    "Help answers quote paragraphs from this guide; read the cited paragraphs. Calibration advice cites its bundled references.",
    "For a certificate PDF attached to an in-progress calibration, local AI can suggest values such as the certificate number and issuer. Compare each suggested value with the certificate before using it; nothing is entered for you."
  ]]
];
