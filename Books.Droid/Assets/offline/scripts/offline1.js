// Lists the books and local PDFs of window.DeviceData with the links that send the app commands.
function link(text, command, params) {
    return '<a href="http://api.' + command + (params ? "?" + params : "") + '">' + text + "</a>";
}

function showBooks() {
    var html = "";
    for (var id in DeviceData.ebooks) {
        var book = DeviceData.ebooks[id];
        html += "<li>" + (book.ebook_title || id) + " " + (book.loadPercentage || 0) + "% " + link("Read", "openpdf", id);
        if (book.product_id)
            html += " " + link("Buy", "opentransaction", [id, book.product_id, book.price_rub, book.price_usd, Date.now()].join(","));
        html += "</li>";
    }
    document.getElementById("books").innerHTML = html;
}

function showLocal() {
    var html = "";
    for (var id in DeviceData.local) {
        var file = DeviceData.local[id];
        html += "<li>" + file.fname + " " + link("Read", "openlocalpdf", id) + " " + link("Delete", "openlocaldel", id) + "</li>";
    }
    document.getElementById("local").innerHTML = html;
}

function showPage() {
    showBooks();
    showLocal();
    theDevice.command("getlocalpdfdata");
}
