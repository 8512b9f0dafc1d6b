<?xml version="1.0" encoding="UTF-8"?>
<!-- Millewin's XSLT folder (host side): the document as it is (an XSL-FO document is laid out as it comes). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
